/*
 * View model for a window that places dimension chains along selected walls. The walls are held in
 * a HeldElements collection. It is filled from the current selection at construction and by
 * AddSelection, and kept in step with model edits through ModelChanged. Build passes the walls,
 * the chosen side, the openings and abutting flags, the parsed offset and a dimension type looked
 * up from stored settings to WallDimensioner2.CreateDimensions, then reports the summary and
 * failures. A small WPF scheme is computed from the same options, and OnChanged re-raises the
 * scheme properties whenever one of its inputs changes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using AlraDex.Core.Elements;
using AlraDex.Core.Views;
using AlraDex.Core.Watch;
using AlraDex.Dimensions.Services;
using App.GridDimensioning;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using WpfPoint = System.Windows.Point;
using WpfPointCollection = System.Windows.Media.PointCollection;
using WpfCommandManager = System.Windows.Input.CommandManager;
using WpfICommand = System.Windows.Input.ICommand;
using Wall = Autodesk.Revit.DB.Wall;
using Window = System.Windows.Window;

namespace AlraDex.Dimensions.Views
{
    /// <summary>
    ///     «Размеры по стене»: по каждой выделенной стене строится цепочка размеров по её торцам и краям
    ///     проёмов, с выбранной стороны и с заданным отступом. Куда встанет цепочка, показывает маленькая схема.
    /// </summary>
    public class WallDimensionsViewModel : INotifyPropertyChanged, IWatchesModel
    {
        /// <summary>
        /// The walls being worked on. Their count drives BuildCommand's CanExecute, NoWalls and
        /// ScopeText.
        /// </summary>
        private readonly HeldElements<Wall> _walls = new HeldElements<Wall>();
        /// <summary>
        /// Tracks the ids of walls that have dropped out of the model, so that later status texts
        /// can mention them through Tell and TakeUntold.
        /// </summary>
        private readonly GoneNotice<long> _told = HeldNotes.Notice("Стен");

        private bool _measureAbutting;

        private bool _measureOpenings = true;
        /// <summary>
        /// Raw text from the offset box. It is parsed through Number only when needed, with a
        /// fallback, so unparsable text never throws.
        /// </summary>
        private string _offset;
        private WallSide _side;
        private string _statusText = string.Empty;

        private const string DialogTitle = "AlraDex: Размеры по стене";
        private readonly UIDocument _uidoc;
        public WallDimensionsViewModel(UIDocument uidoc)
        {
            _uidoc = uidoc;

            DimensionSettings settings = DimensionSettingsStore.Load();
            // The "0.#" format keeps at most one decimal in the current culture: 10 becomes "10",
            // and 12.5 becomes "12,5" in comma-decimal cultures.
            _offset = settings.GridOffsetMm.ToString("0.#", CultureInfo.CurrentCulture);

            AddSelectionCommand = new RelayCommand(_ => AddSelection());
            // The CanExecute result is re-queried when Describe calls InvalidateRequerySuggested.
            BuildCommand = new RelayCommand(_ => Build(), _ => _walls.Count > 0);

            // The current Revit selection is read once here, so walls selected before the window
            // opened are already listed.
            Reload();
        }

        public Window OwnerWindow { get; set; }

        public WpfICommand AddSelectionCommand { get; }
        public WpfICommand BuildCommand { get; }

        public string Hint
        {
            get
            {
                return
                    "По каждой выделенной стене строится цепочка с отметками её торцов и краёв проёмов. Ссылки берутся с граней, поэтому размер переживает изменение толщины стены и сдвиг окна.";
            }
        }

        public bool IsExterior
        {
            get { return _side == WallSide.Exterior; }
            // This behaves like a radio button: setting false is ignored. Setting true switches
            // the side, and Both notifies the pair so that the other button unchecks.
            set
            {
                if (value)
                {
                    _side = WallSide.Exterior;
                    Both();
                }
            }
        }

        public bool IsInterior
        {
            get { return _side == WallSide.Interior; }
            set
            {
                if (value)
                {
                    _side = WallSide.Interior;
                    Both();
                }
            }
        }

        /// <summary>
        /// Both names are scheme inputs, so the scheme redraws as well.
        /// </summary>
        private void Both()
        {
            OnChanged("IsExterior");
            OnChanged("IsInterior");
        }

        public bool MeasureOpenings
        {
            get { return _measureOpenings; }
            set { Set(ref _measureOpenings, value); }
        }

        /// <summary>
        ///     Размеры и до примыкающих стен.
        /// </summary>
        public bool MeasureAbutting
        {
            get { return _measureAbutting; }
            set { Set(ref _measureAbutting, value); }
        }

        public string Offset
        {
            get { return _offset; }
            set { Set(ref _offset, value); }
        }

        /// <summary>
        ///     Отступ размерной линии от стены на схеме, в пикселях.
        /// </summary>
        private double SchemeGap
        {
            // The offset is scaled by 1.2 and clamped to 6..24 px. For example, "5" gives 6, "30"
            // gives 36 and is clamped to 24, and unparsable text falls back to 10, giving 12.
            get { return Math.Max(6, Math.Min(24, Number(_offset, 10) * 1.2)); }
        }

        public WpfPointCollection SchemePoints
        {
            get
            {
                // The chain sits on the face of the chosen side.
                double y = IsExterior ? SchemeOuterFace : SchemeInnerFace;
                var points = new WpfPointCollection();
                // Points go left to right: 30 and 210 are the wall ends, 104 and 136 the opening
                // edges, and 168 and 176 the abutting wall.
                points.Add(new WpfPoint(30, y));
                if (_measureOpenings)
                {
                    points.Add(new WpfPoint(104, y));
                    points.Add(new WpfPoint(136, y));
                }

                if (_measureAbutting)
                {
                    // Два торца примыкающей стены.
                    points.Add(new WpfPoint(168, y));
                    points.Add(new WpfPoint(176, y));
                }

                points.Add(new WpfPoint(210, y));
                return points;
            }
        }

        // Снаружи цепочка уходит вверх от фасада, изнутри — вниз.
        public double SchemeOffset
        {
            // With an offset of "10", the result is -12 outside and +12 inside.
            get { return IsExterior ? -SchemeGap : SchemeGap; }
        }

        // Цепочка, отошедшая от стены на величину отступа.
        public double SchemeGhostY
        {
            // With a gap of 12, the line sits at 70 - 12 = 58 outside or 86 + 12 = 98 inside.
            get { return IsExterior ? SchemeOuterFace - SchemeGap : SchemeInnerFace + SchemeGap; }
        }

        // На штрих выше отошедшей цепочки.
        public double SchemeChainTop
        {
            get { return SchemeGhostY - 6; }
        }

        // Наружная и внутренняя грани стены на схеме, в пикселях.
        private const double SchemeOuterFace = 70;
        private const double SchemeInnerFace = 86;

        /// <summary>
        ///     Миллиметров отступа на пиксель схемы.
        /// </summary>
        public const double SchemeMmPerPixel = 0.83;

        /// <summary>
        ///     Новый отступ после перетаскивания схемы на <paramref name="pixels" /> пикселей.
        /// </summary>
        public static double DraggedOffset(double startMm, double pixels)
        {
            // For example, 10 mm dragged by 12 px gives 10 + 9.96, which rounds to 20. Dragging
            // the other way can never go below 1 mm.
            return Math.Max(1, Math.Round(startMm + pixels * SchemeMmPerPixel));
        }

        public double OffsetForDrag
        {
            // This uses the same fallback of 10 as SchemeGap, so a drag starts from the offset the
            // scheme is showing.
            get { return Number(_offset, 10); }
        }

        /// <summary>
        ///     Что именно возьмём в работу: сколько стен выделено и сколько из них подходит.
        /// </summary>
        public string ScopeText
        {
            get { return _scopeText; }
            private set { Set(ref _scopeText, value); }
        }

        private string _scopeText = string.Empty;

        public bool NoWalls
        {
            get { return _walls.Count == 0; }
        }

        public string StatusText
        {
            get { return _statusText; }
            private set { Set(ref _statusText, value); }
        }

        private void Reload()
        {
            // Replaces the held walls with the current selection, clears the per-row gone notices,
            // and then refreshes the texts and command state.
            _walls.Set(WallDimensioner2.GetSelectedWalls(_uidoc));
            _told.ForgetRows();
            Describe();
        }

        #region Сторожок

        public WatchMode WatchMode
        {
            get { return WatchMode.OnReturn; }
        }

        public bool WatchOwnEdits
        {
            get { return false; }
        }

        /// <summary>
        /// Brings the held walls in line with a model change. Nothing happens unless some walls
        /// were deleted or restored. In that case the notices are updated, the scope is
        /// re-described, and the status changes only if HeldNotes returns a non-empty note.
        /// </summary>
        public void ModelChanged(ModelChange change)
        {
            if (_uidoc?.Document == null || change == null)
            {
                return;
            }

            HeldChange gone = _walls.Sync(change);
            if (!gone.Any)
            {
                return;
            }

            _told.Gone(string.Empty, gone.Deleted);
            _told.Back(gone.Restored);
            Describe();
            string note = HeldNotes.Text("Стен", gone.Deleted.Count, gone.Restored.Count, _walls.Count, "Выбранных стен больше нет в модели. Выберите стены заново.");
            if (note.Length > 0)
            {
                StatusText = note;
            }
        }

        #endregion

        private void Describe()
        {
            OnChanged("NoWalls");
            if (_walls.Count == 0)
            {
                ScopeText = "Стены не выделены. Нажмите «Выбрать в модели» и укажите их на плане.";
            }
            else
            {
                // Unsuitable walls are grouped by the reason text from DescribeWallIssue, where
                // null means the wall is usable. For example, 5 walls with 2 sharing one reason
                // give "подходит: 3" and that reason with count 2.
                var skipped = new Dictionary<string, int>(StringComparer.CurrentCulture);
                int suitable = 0;
                foreach (Wall wall in _walls.Items)
                {
                    string reason = WallDimensioner2.DescribeWallIssue(wall);
                    if (reason == null)
                    {
                        suitable++;
                    }
                    else
                    {
                        int count;
                        skipped[reason] = skipped.TryGetValue(reason, out count) ? count + 1 : 1;
                    }
                }

                string text = string.Format(
                    CultureInfo.CurrentCulture,
                    "Выделено стен: {0}, подходит: {1}.",
                    _walls.Count,
                    suitable);
                if (skipped.Count > 0)
                {
                    text += " Пропущу: " + string.Join(", ", skipped.Select(r => r.Key + ": " + r.Value)) + ".";
                }

                ScopeText = text;
            }

            // Makes WPF re-evaluate BuildCommand's CanExecute after the wall count may have
            // changed.
            WpfCommandManager.InvalidateRequerySuggested();
        }

        private void AddSelection()
        {
            if (OwnerWindow == null || _uidoc == null)
            {
                return;
            }

            // Picking is limited to the Walls category. An error shows a message, and an unchanged
            // pick leaves both the list and the status as they were.
            ModelPicker.PickResult pick = ModelPicker.Pick(
                OwnerWindow,
                _uidoc,
                "Выберите стены, по каждой построю цепочку. Esc: закончить.",
                new ModelPicker.CategoryFilter(new[] { BuiltInCategory.OST_Walls }));
            if (!string.IsNullOrEmpty(pick.Error))
            {
                TelretiaDialog.Message(OwnerWindow, "Не удалось начать выбор." + Environment.NewLine + Environment.NewLine + pick.Error, DialogTitle);
                return;
            }

            if (!pick.Changed)
            {
                return;
            }

            Reload();
            StatusText = pick.Summary;
        }

        private void Build()
        {
            if (_uidoc?.Document == null || _walls.Count == 0)
            {
                return;
            }

            // The ids are captured before DropDead, so that Except can work out which walls it
            // removed.
            var removed = _walls.Ids.Select(i => ElementIds.Number(i)).ToList();
            if (_walls.DropDead() > 0)
            {
                _told.Gone(string.Empty, removed.Except(_walls.Ids.Select(i => ElementIds.Number(i))));
                Describe();
            }

            if (_walls.Count == 0)
            {
                _told.TakeUntold();
                StatusText = "Выбранных стен больше нет в модели. Выберите стены заново.";
                return;
            }

            Document doc = _uidoc.Document;
            DimensionSettings settings = DimensionSettingsStore.Load();
            // Null when no linear type has the name stored in settings; that null is passed on as
            // the type.
            DimensionType type = GridDimensionService.LinearTypes(doc).FirstOrDefault(t => t.Name == settings.GridDimensionType);
            // Unlike the scheme, which falls back to 10, unparsable text here falls back to the
            // stored GridOffsetMm.
            double offset = Number(_offset, settings.GridOffsetMm);

            WallDimensioner2.DimensionSummary result = WallDimensioner2.CreateDimensions(
                doc,
                _uidoc.ActiveView,
                _walls.Items,
                _side,
                _measureOpenings,
                offset,
                type,
                _measureAbutting);

            StatusText = _told.Tell(result.Summary);
            if (result.Failures.Count == 0)
            {
                return;
            }

            // The dialog lists at most the first 10 failures below the status.
            TelretiaDialog.Message(
                OwnerWindow,
                StatusText + Environment.NewLine + Environment.NewLine + string.Join(Environment.NewLine, result.Failures.Take(10)),
                DialogTitle);
        }

        private static double Number(string text, double fallback)
        {
            double value;
            // Parses the trimmed text in the current culture, so "12,5" is read as 12.5 only in
            // comma-decimal cultures. Null, empty or unparsable text returns the fallback.
            return double.TryParse((text ?? string.Empty).Trim(), NumberStyles.Float, CultureInfo.CurrentCulture, out value)
                ? value
                : fallback;
        }

        #region INotifyPropertyChanged

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnChanged(string name)
        {
            // The property itself is always announced first. If it is a scheme input, the four
            // derived scheme properties follow, since they have no setters of their own.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
            if (!SchemeInputs.Contains(name))
            {
                return;
            }

            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("SchemePoints"));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("SchemeOffset"));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("SchemeGhostY"));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("SchemeChainTop"));
        }

        // От чего зависит вид схемы.
        private static readonly HashSet<string> SchemeInputs = new HashSet<string>
        {
            "IsExterior", "IsInterior", "MeasureOpenings", "MeasureAbutting", "Offset"
        };

        /// <summary>
        /// No event fires when the value is unchanged. CallerMemberName supplies the property name
        /// that SchemeInputs is keyed on.
        /// </summary>
        private bool Set<T>(ref T field, T value, [CallerMemberName] string name = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
            {
                return false;
            }

            field = value;
            OnChanged(name);
            return true;
        }

        #endregion
    }
}

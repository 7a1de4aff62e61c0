using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using AlraDex.Core;
using AlraDex.Core.Presets;
using AlraDex.ViewRange.Services;
using LevelEditing;

namespace AlraDex.ViewRange.ViewModels
{
    /// <summary>
    /// The range window of one plan: its four planes, the section sketch, the preview on the view,
    /// accept and cancel. Each change is previewed on the view in Revit's turn; cancel or closing
    /// puts the original back, accept keeps the range as one undo step.
    /// </summary>
    public sealed class ViewRangeViewModel : INotifyPropertyChanged
    {
        /// <summary>Height of the section sketch in the window, pixels.</summary>
        public const double SchemeHeight = 176;

        /// <summary>Half a handle's height: a plane's line runs through its handle's middle.</summary>
        private const double HandleHalf = 9;

        private readonly UIDocument _uidoc;
        private readonly RangeRead _read;
        private bool _pressing;
        private bool _pending;
        private bool _previewed;
        private bool _accepted;
        private bool _closed;
        private SectionFrame _frame;
        private string _status;

        public ViewRangeViewModel(UIDocument uidoc) : this(uidoc, uidoc?.ActiveView)
        {
        }

        private ViewRangeViewModel(UIDocument uidoc, View view)
        {
            _uidoc = uidoc;
            _read = uidoc == null ? null : ViewRangeService.Read(uidoc.Document, view);
            ViewName = view?.Name ?? string.Empty;
            Planes = new ObservableCollection<PlaneViewModel>();
            if (_read != null)
            {
                foreach (PlaneSetting plane in _read.Planes)
                {
                    var row = new PlaneViewModel(plane.Info, plane.Options, plane.Level, plane.OffsetMm);
                    row.Changed += OnChanged;
                    Planes.Add(row);
                }
            }
            Presets = new PresetBarViewModel("ViewRange", Capture, ApplyPreset);
            AcceptCommand = new RelayCommand(_ => Accept(), _ => IsPlan && !_closed && Planes.All(p => p.TextValid));
            CancelCommand = new RelayCommand(_ => OwnerWindow?.Close());
            Refresh();
        }

        /// <summary>Raised with the model that takes this window's place.</summary>
        public event Action<ViewRangeViewModel> Switched;

        public Window OwnerWindow { get; set; }

        public PresetBarViewModel Presets { get; }

        public ObservableCollection<PlaneViewModel> Planes { get; }

        public ICommand AcceptCommand { get; }

        public ICommand CancelCommand { get; }

        public bool IsPlan => _read != null;

        public string ViewName { get; }

        public bool ByTemplate => _read != null && _read.Target.ByTemplate;

        public string TemplateNote => ByTemplate
            ? "Диапазон задан шаблоном вида «" + _read.Target.TemplateName + "»: правка уйдёт в шаблон и изменит все его виды"
            : string.Empty;

        public string Status { get => _status; private set => Set(ref _status, value); }

        public SectionFrame Frame { get => _frame; private set => Set(ref _frame, value); }

        public double MmPerPixel => _frame?.MmPerPixel ?? 1;

        /// <summary>While the left button is down (a drag, a slider), the preview waits for its release.</summary>
        public bool Pressing
        {
            set
            {
                _pressing = value;
                if (!value && _pending) Preview();
            }
        }

        private List<PlaneSetting> Settings() => Planes.Select(p => new PlaneSetting { Info = p.Info, Level = p.SelectedLevel, OffsetMm = p.OffsetMm }).ToList();

        private void OnChanged()
        {
            Refresh();
            if (_pressing) _pending = true;
            else Preview();
        }

        private void Refresh()
        {
            if (_read == null) return;
            var settings = Settings();
            Frame = ViewRangeService.Frame(_read, settings, SchemeHeight);
            var levelsMm = _read.Levels.Select(l => PlanViewHelpers.FromInternalUnits(l.Elevation)).ToList();
            foreach (PlaneViewModel row in Planes)
            {
                double? mm = ViewRangeService.PlaneMm(row.SelectedLevel, row.OffsetMm, _read.BaseMm, levelsMm);
                // A plane with no height sits at the sketch's top (the top plane) or bottom edge.
                double y = mm.HasValue ? Frame.Y(mm.Value) : row.Kind == SectionPart.Top ? HandleHalf : SchemeHeight - HandleHalf;
                row.SetLine(y - HandleHalf, mm.HasValue ? NumberFormat.FormatWithSign(mm.Value) : string.Empty);
            }
            OnChanged(nameof(MmPerPixel));
        }

        private void Preview()
        {
            _pending = false;
            if (_read == null || _closed || Planes.Any(p => !p.TextValid)) return;
            var settings = Settings();
            RevitQueue.Post(OwnerWindow, app =>
            {
                string error;
                if (ViewRangeService.Apply(_uidoc.Document, _read.Target.Plan, settings, ViewRangeService.PreviewName, out error)) _previewed = true;
                Status = error;
            }, ViewRangeService.PreviewName);
        }

        // Runs in Revit's turn, as the window's commands do.
        private void Accept()
        {
            string error;
            if (!ViewRangeService.Keep(_uidoc.Document, _read.Target.Plan, _read.Planes, Settings(), out error))
            {
                Status = error;
                return;
            }
            _accepted = true;
            OwnerWindow?.Close();
        }

        /// <summary>The window is closing: a range left in preview goes back to the original.</summary>
        public void Release()
        {
            if (_closed) return;
            _closed = true;
            if (_accepted || !_previewed) return;
            RevitQueue.Post(app =>
            {
                string error;
                ViewRangeService.Apply(_uidoc.Document, _read.Target.Plan, _read.Planes, ViewRangeService.RestoreName, out error);
            }, ViewRangeService.RestoreName);
        }

        /// <summary>
        /// Another view became active: a plan gets a model of its own (this one's preview put
        /// back); any other view is refused and this window stays on its plan.
        /// </summary>
        public ViewRangeViewModel ForView(View view)
        {
            if (view == null || _closed || _accepted || _uidoc == null) return null;
            if (_read != null && view.Id == _read.Target.ActivePlan.Id) return null;
            if (!FilteredViewDetector.IsPlanPrintEdit(_uidoc.Document, view))
            {
                Status = "«" + view.Name + "» не план: окно остаётся на «" + ViewName + "»";
                return null;
            }
            Release();
            return new ViewRangeViewModel(_uidoc, view);
        }

        private string Capture()
        {
            // One line a plane: plane, level kind, the level's name (explicit levels) and offset.
            return string.Join("\n", Planes.Select(p => p.Kind + "|" + p.SelectedLevel.Kind + "|"
                + (p.SelectedLevel.Kind == NeighborScope.Explicit ? p.SelectedLevel.Display : string.Empty) + "|"
                + p.OffsetMm.ToString(CultureInfo.InvariantCulture)));
        }

        private void ApplyPreset(string text)
        {
            foreach (string line in (text ?? string.Empty).Split('\n'))
            {
                string[] part = line.Split('|');
                if (part.Length < 4) continue;
                PlaneViewModel row = Planes.FirstOrDefault(p => p.Kind.ToString() == part[0]);
                LevelOption level = row?.Levels.FirstOrDefault(o => o.Kind.ToString() == part[1] && (o.Kind != NeighborScope.Explicit || o.Display == part[2]));
                // A level the model no longer has leaves the plane as it is.
                if (level == null) continue;
                row.SelectedLevel = level;
                if (double.TryParse(part[3], NumberStyles.Float, CultureInfo.InvariantCulture, out double mm)) row.OffsetMm = mm;
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        private bool Set<T>(ref T field, T value, [CallerMemberName] string name = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            OnChanged(name);
            return true;
        }
    }
}

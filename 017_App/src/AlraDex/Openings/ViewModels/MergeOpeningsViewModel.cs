/*
 * Runs the merge window: reads opening-task instances into Cube records and previews how many
 * groups MergePlan would form at the typed gap. That preview is limited to the current Revit
 * selection when the selection contains any cubes. Every change to the gap text, the model or the
 * selection ends in Refresh. Refresh rebuilds the texts, passes the gap and scope to the
 * MergeScheme drawing, and asks WPF to requery commands, so Merge is enabled only while GroupCount
 * is above zero. Merge re-reads the model and selection, hands the scoped instances to
 * OpeningTools.Merge, then reads again and reports the result. The constructor reads nothing, so
 * the view must call Load before the preview shows anything.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using AlraDex.Core;
using AlraDex.Core.Views;
using AlraDex.Core.Watch;
using AlraDex.Openings.Models;
using AlraDex.Openings.Services;

namespace AlraDex.Openings.ViewModels
{
    /// <summary>
    /// Сливает соседние кубики. Пользователь задаёт расстояние между кубиками, при котором
    /// они считаются одним проёмом, и видит цифру, а не правило.
    ///
    /// Работает со всей моделью или только с выделенными кубиками. Отменить всё это
    /// можно в Revit сразу (Ctrl+Z).
    /// </summary>
    public class MergeOpeningsViewModel : INotifyPropertyChanged, IWatchesModel, IFollowsRevit
    {
        // Подпись окна сообщений. Сам TelretiaDialog подписывается "AlraDex".
        private const string DialogTitle = "AlraDex: Объединить кубики";

        // Revit хранит длины во внутренних футах.
        private const double FeetPerMm = 0.0032808398950131233;

        private readonly UIDocument _uidoc;
        /// <summary>
        /// Null when no UIDocument was given; every model read and Merge check for that and then do
        /// nothing.
        /// </summary>
        private readonly Document _doc;

        /// <summary>
        /// Replaced as a whole by ReadCubes, never edited in place.
        /// </summary>
        private List<Cube> _cubes = new List<Cube>();
        /// <summary>
        /// May hold any selected elements, not only cubes; Scope keeps only the ids that match a
        /// cube.
        /// </summary>
        private HashSet<ElementId> _selected = new HashSet<ElementId>();

        public MergeOpeningsViewModel(UIDocument uidoc)
        {
            _uidoc = uidoc;
            _doc = uidoc != null ? uidoc.Document : null;

            // The canExecute check reads GroupCount, and it is only re-evaluated because Refresh
            // calls InvalidateRequerySuggested.
            MergeCommand = new RelayCommand(_ => Merge(), _ => GroupCount > 0);
        }

        /// <summary>Окно-владелец: подключается слоем view.</summary>
        public Window OwnerWindow { get; set; }

        public ICommand MergeCommand { get; }

        // ---- данные -----------------------------------------------------

        // Вызывает слой view: модель читают, когда она открыта.
        public void Load()
        {
            // Cubes must be read before the selection and both before Refresh, since Scope
            // intersects the two.
            ReadCubes();
            ReadSelection(ReadSelectedIds());
            Refresh();
        }

        // ---- ввод -------------------------------------------------------------------

        private string _gapText = "100";

        public string GapText
        {
            get { return _gapText; }
            set
            {
                // Skipping equal text avoids a second Refresh when the binding writes back the
                // same value, for example after DragHalo.
                if (_gapText == value) return;
                _gapText = value;
                OnChanged();
                // GapValid is derived from the text and has no setter, so it needs its own
                // notification.
                OnChanged(nameof(GapValid));
                Refresh();
            }
        }

        /// <summary>Расстояние в мм, или null, если число не разобрать или оно вне допустимого.</summary>
        public double? GapMm { get { return MergeScheme.ParseGap(_gapText); } }

        public bool GapValid { get { return GapMm.HasValue; } }

        /// <summary>Перетаскивание за ореол: экран говорит, что должно получиться.</summary>
        public void DragHalo(double canvasX)
        {
            // Goes through the GapText setter so the preview follows the drag. Example: canvasX 55
            // gives (55 − 46) × 2 / 0.3 = 60 mm. Invariant culture keeps the decimal point that
            // ParseGap expects.
            GapText = MergeScheme.GapAt(canvasX).ToString(CultureInfo.InvariantCulture);
        }

        // ---- вывод ------------------------------------------------------

        public bool FromSelection { get; private set; }

        public string ScopeText { get; private set; } = "";

        public int GroupCount { get; private set; }

        public bool NothingToMerge { get; private set; }

        public string PreviewText { get; private set; } = "";

        private string _statusText = "";
        public string StatusText
        {
            get { return _statusText; }
            private set { _statusText = value ?? ""; OnChanged(); }
        }

        public MergeScheme Scheme { get; } = new MergeScheme();

        // ---- логика -----------------------------------------------------

        private List<Cube> Scope()
        {
            // The selection is used only if at least one selected element is a cube. Selecting
            // only a wall falls back to all cubes. FromSelection is set here as a side effect for
            // Refresh and the scheme.
            if (_selected.Count > 0)
            {
                List<Cube> scoped = _cubes.Where(c => _selected.Contains(c.Id)).ToList();
                if (scoped.Count > 0)
                {
                    FromSelection = true;
                    return scoped;
                }
            }
            FromSelection = false;
            return _cubes;
        }

        private void Refresh()
        {
            List<Cube> scope = Scope();

            int approved = scope.Count(c => c.Box.Approved);
            // Orphans are unapproved cubes whose MergeBox has no Host.
            int orphan = scope.Count(c => !c.Box.Approved && c.Box.Host == null);

            ScopeText = (FromSelection
                ? "Выделено кубиков: "
                : "Все кубики модели: ")
                + scope.Count + (FromSelection ? "" : ". Выделите кубики в Revit, чтобы объединить только их.");

            double? gapMm = GapMm;
            GroupCount = 0;
            // Preset for the fewer-than-two case; the grouping branch below overwrites it from
            // GroupCount.
            NothingToMerge = scope.Count < 2;

            if (scope.Count < 2)
                PreviewText = "Для объединения нужно хотя бы два кубика.";
            else if (!gapMm.HasValue)
                PreviewText = "Не понял расстояние: «" + _gapText + "». Нужно число от 0 до "
                              + MergeScheme.GapLimit.ToString(CultureInfo.InvariantCulture) + " мм.";
            else
            {
                // The gap is converted to feet for MergePlan: 100 mm becomes about 0.328 ft.
                // Groups come back as index lists; cubesLess sums each size minus one, so groups
                // of 3 and 2 give GroupCount 2 and 3 fewer cubes.
                List<List<int>> groups = MergePlan.Groups(scope.Select(c => c.Box), gapMm.Value * FeetPerMm);
                GroupCount = groups.Count;

                int cubesLess = groups.Sum(g => g.Count - 1);
                NothingToMerge = GroupCount == 0;
                PreviewText = GroupCount == 0
                    ? "При таком расстоянии сливать нечего."
                    : "Сольётся групп: " + GroupCount + ", кубиков станет меньше на " + cubesLess + ".";
            }

            // The approved and orphan notes are appended whichever preview branch was taken.
            var skipped = new List<string>();
            if (approved > 0) skipped.Add("согласованных " + approved + ", их не трогаем");
            if (orphan > 0) skipped.Add("без конструкции в ключе " + orphan + ", они ни с чем не сливаются");
            if (skipped.Count > 0)
                PreviewText += "\nСреди них " + string.Join("; ", skipped) + ".";

            // These properties have silent private setters, so their changes are raised here in
            // one batch.
            OnChanged(nameof(FromSelection));
            OnChanged(nameof(GroupCount));
            OnChanged(nameof(NothingToMerge));
            OnChanged(nameof(ScopeText));
            OnChanged(nameof(PreviewText));

            // A null gap reaches the scheme unchanged, which marks the typed number as rejected
            // there.
            Scheme.Update(gapMm, FromSelection);

            CommandManager.InvalidateRequerySuggested();
        }

        private void Merge()
        {
            double? gapMm = GapMm;
            // Also guards direct calls that bypass the command's canExecute check.
            if (!gapMm.HasValue || _doc == null) return;

            // Перед записью модель перечитывается: пока окно открыто, она могла измениться.
            ReadCubes();
            ReadSelection(ReadSelectedIds());
            List<Cube> scope = Scope();

            var ids = new HashSet<ElementId>(scope.Select(c => c.Id));
            // Instances are matched to the scoped cubes by id, so only instances that produced a
            // MergeBox are merged.
            List<FamilyInstance> instances = OpeningPlacer.ExistingTasks(_doc).Values
                .Where(i => ids.Contains(i.Id)).ToList();

            Imaging.SyncReport result;
            // On failure the dialog explains the error and the method returns without re-reading,
            // so the preview stays as it was.
            try
            {
                // The gap is passed in millimetres here, while the preview converted it to feet
                // itself.
                result = OpeningTools.Merge(_doc, instances, gapMm.Value);
            }
            catch (Exception ex)
            {
                TelretiaDialog.Message(OwnerWindow, "Объединение не прошло.\n\n" + RevitErrors.Explain(ex), DialogTitle);
                return;
            }

            // Re-reading before Refresh makes the preview describe the merged model rather than
            // the old one.
            ReadCubes();
            ReadSelection(ReadSelectedIds());

            Refresh();
            StatusText = result.Created > 0
                ? "Объединено групп: " + result.Created + ". Отменить можно в Revit (Ctrl+Z)."
                : "Объединять было нечего.";

            if (result.Failures.Count > 0)
            {
                // Lists at most ten failures and counts the rest: 13 failures show ten lines plus
                // "and 3 more".
                string msg = "Не удалось: " + result.Failures.Count + "\n\n"
                             + string.Join("\n", result.Failures.Take(10));
                if (result.Failures.Count > 10)
                    msg += "\n… и ещё " + (result.Failures.Count - 10);
                TelretiaDialog.Message(OwnerWindow, msg, DialogTitle);
            }
        }

        private void ReadCubes()
        {
            var cubes = new List<Cube>();
            if (_doc != null)
            { 
                // The index counts only accepted boxes, so the number given to MergeBoxOf equals
                // the cube's position in _cubes.
                int i = 0;
                foreach (FamilyInstance inst in OpeningPlacer.ExistingTasks(_doc).Values)
                {
                    MergeBox box = OpeningTools.MergeBoxOf(inst, i);
                    if (box != null) { cubes.Add(new Cube { Id = inst.Id, Box = box }); i++; }
                }
            }
            _cubes = cubes;
        }

        private ICollection<ElementId> ReadSelectedIds()
        {
            // Any exception, or a missing UIDocument, yields an empty selection, which means the
            // whole model is in scope.
            try { return _uidoc?.Selection.GetElementIds() ?? new List<ElementId>(); }
            catch { return new List<ElementId>(); }
        }

        private void ReadSelection(ICollection<ElementId> ids)
        {
            _selected = new HashSet<ElementId>(ids ?? new List<ElementId>());
        }

        public WatchMode WatchMode { get { return WatchMode.Immediately; } }

        public bool WatchOwnEdits { get { return false; } }

        public void ModelChanged(ModelChange change)
        {
            if (change == null || _doc == null) return;
            // Cubes are re-read only for a whole-model change, a touch on generic models, or the
            // deletion of a known cube. The stored selection is kept.
            if (!change.Whole
                && !change.Touches(BuiltInCategory.OST_GenericModel)
                && !change.DeletedAny(_cubes.Select(c => c.Id))) return;
            ReadCubes();
            Refresh();
        }

        public void RevitChanged(RevitChange change)
        {
            if (change == null || !change.Returned) return;
            // выделение в другом документе к этому окну не относится
            if (change.Document != null && change.Document != _doc) return;
            ICollection<ElementId> ids = change.SelectedIds();
            // Skips a refresh when the selection is unchanged; a null id set falls through and is
            // stored as empty.
            if (ids != null && _selected.SetEquals(ids)) return;
            ReadSelection(ids);
            Refresh();
        }

        // ---- INotifyPropertyChanged -------------------------------------

        private sealed class Cube
        {
            public ElementId Id;
            public MergeBox Box;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// With CallerMemberName, a call from a property setter raises that property's own name.
        /// </summary>
        private void OnChanged([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}

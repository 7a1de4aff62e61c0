/*
 * Holds the editing state for the view range of a Revit plan view: four rows (top, cut line,
 * bottom, depth), each a level choice plus an offset in millimetres. Every row edit redraws the
 * section diagram and restarts a timer that runs a preview. Model changes arrive through
 * ModelChanged, which re-fetches stale view objects and rebuilds the level lists. FollowRange then
 * uses an epoch tracker to decide whether an outside edit becomes the new original or is flagged
 * as a conflict. A stack of snapshots lets a deleted and later restored level bring back the
 * earlier original. Commands, status and watch notes, and switching to another active view are
 * exposed for the window bindings.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using AlraDex.Core.Watch;

namespace LevelEditing
{
    public partial class PlanRangeEditor : INotifyPropertyChanged, IWatchesModel, IPlanWatcher
    {
        /// <summary>
        /// Pixel height of the section diagram, passed to SectionScale.Build. Rows with no
        /// computable elevation are pinned near its top or bottom edge.
        /// </summary>
        public const double DiagramHeight = 176;

        /// <summary>
        /// Half a row's pixel height. A row marker is offset by this amount so the row is centred
        /// on its line; a top row with no elevation therefore lands at 0.
        /// </summary>
        private const double RowHalf = 9;

        private const string PreviewName = "AlraDex: секущий диапазон";
        private const string RestoreName = "AlraDex: секущий диапазон, возврат исходного";
        private const string PreviewWhat = "предпросмотр секущего диапазона";
        private const string RestoreWhat = "секущий диапазон: вернуть исходный";

        private readonly UIDocument _uidoc;
        private readonly Document _doc;
        /// <summary>
        /// Active view plus the plan whose range is edited. When ByTemplate is set, Plan is the
        /// template: RetargetView takes TemplateName from Plan.Name.
        /// </summary>
        private readonly PlanViewState _target;

        private bool _ceilingPlan;

        /// <summary>
        /// Elevation in mm of the active view's associated level, or 0 when there is none. Every
        /// diagram elevation is relative to it.
        /// </summary>
        private double _baseElevMm;

        /// <summary>
        /// False when the active view has no associated level. RefreshDiagram then hides the
        /// diagram.
        /// </summary>
        private bool _hasBaseLevel;

        /// <summary>
        /// Whether the active view has any template assigned. TemplateNoteText uses it only when
        /// that template does not drive the range.
        /// </summary>
        private bool _viewHasTemplate;

        /// <summary>
        /// Snapshot that Cancel and Reset return to. CompareToOriginal replaces it when an outside
        /// edit is adopted or a deleted level forces a rebase.
        /// </summary>
        private LevelOffsetSnapshot _original;

        /// <summary>
        /// Ids are kept so SyncActive and SyncPlan can re-fetch the view objects after the held
        /// ones stop being valid.
        /// </summary>
        private readonly ElementId _activeId;

        private readonly ElementId _planId;

        /// <summary>
        /// Set by LoseTarget and cleared on the next ModelChanged that finds the view again. While
        /// set, CanPreview is false.
        /// </summary>
        private bool _gone;

        /// <summary>
        /// Records whether the view (true) or its template (false) disappeared, so the reload note
        /// names the right element.
        /// </summary>
        private bool _goneView;

        /// <summary>
        /// True while the active view takes its range from a plan other than _planId. Editing stays
        /// blocked until a later change points it back.
        /// </summary>
        private bool _retargeted;

        /// <summary>
        /// Set by the UI. Together with a pressed left mouse button it makes BaseMoving report an
        /// edit in progress.
        /// </summary>
        private bool _pressing;

        /// <summary>
        /// Epoch tracker that FollowRange consults to reconcile the view's real range with what
        /// this editor wrote.
        /// </summary>
        private EpochTracker _follow;

        /// <summary>
        /// Debounce timer. OnChanged restarts it on each edit, and the tick stops it and runs one
        /// preview.
        /// </summary>
        private readonly DispatcherTimer _timer;

        private bool _accepted;

        private bool _closed;

        private string _watchNote;

        private bool _canAdopt;

        private const string AdoptedNote =
            "Диапазон вида изменили в Revit: окно показывает новый, " +
            "«Отмена» и «Вернуть исходное» возвращают к нему.";

        private const string ConflictNote =
            "Диапазон вида изменили в Revit, в окне другой. " +
            "Правка в окне запишет значения окна, " +
            "а «Отмена» вернёт диапазон из Revit. " +
            "«Взять из вида» покажет здесь диапазон вида.";

        private const string AdoptHint =
            "«Взять из вида» покажет здесь диапазон вида.";

        private const string LevelGoneNote =
            "Уровень исходного диапазона удалён в модели: " +
            "«Отмена» и «Вернуть исходное» теперь возвращают диапазон, каким он стал.";

        private const string LevelBackNote =
            "Уровень исходного диапазона снова в модели: " +
            "«Отмена» и «Вернуть исходное» снова возвращают исходный диапазон.";

        public PlanRangeEditor(UIDocument uidoc) : this(uidoc, uidoc == null ? null : uidoc.ActiveView)
        {
        }

        /// <summary>
        /// The next three lists are parallel to Planes by row index. _initialOffsets holds the
        /// offset as the row shows it, for the Unchanged test; _initialExact holds the unconverted
        /// mm value used by Reset.
        /// </summary>
        private readonly List<ViewRangeOption> _initialLevels;

        private readonly List<double> _initialOffsets;

        private readonly List<double> _initialExact;

        /// <summary>
        /// _levelElevationsMm, _levelNames and _levelStories are parallel to _levelIds in the order
        /// CaptureElevations received the levels.
        /// </summary>
        private readonly List<double> _levelElevationsMm;

        private readonly List<string> _levelNames;

        private readonly List<bool> _levelStories;

        private ElementId _baseLevelId;

        private List<ElementId> _levelIds;

        /// <summary>
        /// Stack of rebases caused by deleted original levels. ReappearBase unwinds it from the
        /// top.
        /// </summary>
        private readonly List<LostBase> _lostBases;

        /// <summary>
        /// Snapshots appended by RememberReal right after StartEra. ForgetCut indexes it with the
        /// epoch number that Resolve reports.
        /// </summary>
        private readonly List<LevelOffsetSnapshot> _bases;

        private readonly PreviewController _preview;

        private string _viewName;

        public Window OwnerWindow { get; set; }

        public ObservableCollection<LevelEditor> Planes { get; }

        public PresetCollection Presets { get; }

        public ICommand ApplyCommand { get; }

        public ICommand ResetCommand { get; }

        public ICommand AdoptCommand { get; }

        public ICommand SwitchCommand { get; }

        public ICommand ShowOwnCommand { get; }

        private string _otherNote;

        private bool _canSwitch;

        /// <summary>
        /// Preview and editing need a plan target, a captured original, a target that is still
        /// present and a range source that has not moved to another plan.
        /// </summary>
        private bool CanPreview
        {
            get { return _target != null && _original != null && !_gone && !_retargeted; }
        }

        public bool CanEdit
        {
            get { return CanPreview; }
        }

        public string WatchNote
        {
            get { return _watchNote; }
            // Raises an extra notification named by UiStrings so bindings derived from the note
            // refresh along with it.
            private set
            {
                if (Set(ref _watchNote, value))
                {
                    OnPropertyChanged(UiStrings.v());
                }
            }
        }

        public bool HasWatchNote
        {
            get { return !string.IsNullOrEmpty(_watchNote); }
        }

        public bool CanAdopt
        {
            get { return _canAdopt; }
            // Command availability depends on this flag, so WPF is asked to re-query CanExecute.
            private set
            {
                if (Set(ref _canAdopt, value))
                {
                    CommandManager.InvalidateRequerySuggested();
                }
            }
        }

        public bool Pressing
        {
            set { _pressing = value; }
        }

        /// <summary>
        /// Serialises each row as one line: plane kind, level scope, level name (explicit levels
        /// only) and an invariant offset. ApplyLines splits lines at the first '=' and then at ';'.
        /// A preset round-trips only if the UiStrings separators produce that shape.
        /// </summary>
        private string PlanesText()
        {
            return string.Join('\n'.ToString(), Planes.Select(p => p.Kind + UiStrings.BK() + p.SelectedLevel.Kind + UiStrings.By() + (p.SelectedLevel.Kind == NeighborScope.Explicit ? p.SelectedLevel.Display : string.Empty) + UiStrings.By() + NumberFormat.FormatInvariant(p.OffsetMm)));
        }

        private string _presetNote;

        private bool _applyingPreset;

        /// <summary>
        /// The flag tells OnChanged not to clear _presetNote while rows change; try/finally resets
        /// it even if parsing throws. Unresolved entries become a note that is shown only when no
        /// error already occupies the status line.
        /// </summary>
        private void ApplyPreset(string text)
        {
            List<string> unresolved = new List<string>();
            _applyingPreset = true;
            try
            {
                ApplyLines(text, unresolved);
            }
            finally
            {
                _applyingPreset = false;
            }

            _presetNote = unresolved.Count == 0
                ? null
                : UiStrings.w() + string.Join(UiStrings.F(), unresolved) + UiStrings.t();
            if (_presetNote != null && !HasError)
            {
                StatusText = _presetNote;
            }
        }

        /// <summary>
        /// Parses lines of the form Kind=scope;name;offset, for example "CutLine=Explicit;Level
        /// 2;1200". Lines without '=' (or with '=' first), with an unknown plane, fewer than three
        /// fields or an unknown scope are skipped silently. Explicit levels are matched by display
        /// name and other scopes by kind alone. A level that cannot be found is reported and leaves
        /// the row untouched. An unparsable offset still applies the level but keeps the old
        /// offset.
        /// </summary>
        private void ApplyLines(string text, List<string> unresolved)
        {
            string[] lines = (text ?? string.Empty).Split('\n');
            for (int j = 0; j < lines.Length; j++)
            {
                string line = lines[j];
                int eq = line.IndexOf('=');
                if (eq <= 0)
                {
                    continue;
                }
                LevelEditor plane = Planes.FirstOrDefault(p => p.Kind.ToString() == line.Substring(0, eq));
                if (plane == null)
                {
                    continue;
                }
                string[] parts = line.Substring(eq + 1).Split(';');
                NeighborScope kind;
                if (parts.Length < 3 || !Enum.TryParse(parts[0], out kind))
                {
                    continue;
                }
                ViewRangeOption option = kind == NeighborScope.Explicit
                    ? plane.Levels.FirstOrDefault(l => l.Kind == kind && l.Display == parts[1])
                    : plane.Levels.FirstOrDefault(l => l.Kind == kind);
                if (option == null)
                {
                    unresolved.Add(plane.Title.ToLower(CultureInfo.CurrentCulture) + UiStrings.X() + Localize(kind, parts[1]) + UiStrings.j());
                    continue;
                }
                plane.SelectedLevel = option;
                double offset;
                if (double.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out offset))
                {
                    plane.OffsetMm = offset;
                }
            }
        }

        /// <summary>
        /// Builds the readable form of a level that could not be resolved, for the preset note.
        /// Only explicit-style scopes include the stored name.
        /// </summary>
        private static string Localize(NeighborScope kind, string stored)
        {
            switch (kind)
            {
                case NeighborScope.Unlimited:
                    return UiStrings.x();
                case NeighborScope.Unknown:
                    return UiStrings.Y();
                default:
                    return UiStrings.y() + stored + UiStrings.Z();
            }
        }

        public bool IsPlan
        {
            get { return _target != null && _original != null; }
        }

        public bool IsNotPlan
        {
            get { return !IsPlan; }
        }

        public string NotPlanTitle
        {
            get { return _target != null ? UiStrings.z() : UiStrings.aA(); }
        }

        /// <summary>
        /// Distinguishes a plan whose range could not be read (the view name and _rangeError are
        /// shown) from a view that is not a plan at all.
        /// </summary>
        public string NotPlanText
        {
            get
            {
                if (_target != null)
                {
                    return UiStrings.aa() + _viewName + UiStrings.aB() + (_rangeError ?? string.Empty) + UiStrings.ab();
                }
                return UiStrings.aC();
            }
        }

        public bool CeilingPlan
        {
            get { return _ceilingPlan; }
        }

        public string ViewName
        {
            get { return _viewName; }
            private set { Set(ref _viewName, value ?? string.Empty); }
        }

        private string _rangeError;

        public string BaseLevelName
        {
            get { return _baseLevelName; }
            private set { Set(ref _baseLevelName, value); }
        }

        public bool ByTemplate
        {
            get { return _target != null && _target.ByTemplate; }
        }

        public string TemplateNote
        {
            get
            {
                if (_target == null || !_target.ByTemplate)
                {
                    return string.Empty;
                }
                return UiStrings.ad() + _target.TemplateName + UiStrings.aE();
            }
        }

        private string _baseLevelName;

        public string Note
        {
            get { return UiStrings.ae(); }
        }

        public string StatusText
        {
            get { return _statusText; }
            private set { Set(ref _statusText, value); }
        }

        public bool HasError
        {
            get { return _hasError; }
            private set { Set(ref _hasError, value); }
        }

        private string _statusText;

        private bool _hasError;

        /// <summary>
        /// Builds one row for each plane. The view's current level is matched by id among the
        /// offered options. If the level is not among them, an Unlimited or Unknown entry is put
        /// first so the row can still show it. The three initial lists get one entry per row in the
        /// same order as Planes.
        /// </summary>
        private void AddPlanes(PlanViewRange range, List<Autodesk.Revit.DB.Level> levels)
        {
            foreach (PlanViewOption info in PlanViewOption.All)
            {
                List<ViewRangeOption> options = LevelOptions(info, levels);
                ElementId currentId = range.GetLevelId(info.Plane);
                ViewRangeOption current = options.FirstOrDefault(o => o.Id == currentId);
                if (current == null)
                {
                    current = currentId == PlanViewRange.Unlimited
                        ? ViewRangeOption.CreateUnlimited()
                        : ViewRangeOption.CreateUnknown(currentId);
                    options.Insert(0, current);
                }
                double offsetMm = PlanViewHelpers.FromInternalUnits(range.GetOffset(info.Plane));
                LevelEditor row = new LevelEditor(info, options, current, offsetMm, _ceilingPlan);
                row.Changed += OnChanged;
                Planes.Add(row);
                _initialLevels.Add(current);
                _initialOffsets.Add(row.OffsetMm);
                _initialExact.Add(offsetMm);
            }
        }

        /// <summary>
        /// Option order is Current, Above, Below, Unlimited (only for planes that allow it), then
        /// one entry per level in the order given.
        /// </summary>
        private List<ViewRangeOption> LevelOptions(PlanViewOption info, List<Autodesk.Revit.DB.Level> levels)
        {
            List<ViewRangeOption> options = new List<ViewRangeOption>
            {
                ViewRangeOption.CreateCurrent(_baseLevelName),
                ViewRangeOption.CreateLevelAbove(),
                ViewRangeOption.CreateLevelBelow()
            };
            if (info.AllowsUnlimited)
            {
                options.Add(ViewRangeOption.CreateUnlimited());
            }
            foreach (Autodesk.Revit.DB.Level level in levels)
            {
                options.Add(ViewRangeOption.CreateForLevel(level));
            }
            return options;
        }

        /// <summary>
        /// A manual edit invalidates the preset note; edits made by ApplyPreset keep it. Restarting
        /// the timer coalesces a burst of edits, for example three keystrokes, into a single
        /// preview. After close no further preview is scheduled.
        /// </summary>
        private void OnChanged()
        {
            if (!_applyingPreset)
            {
                _presetNote = null;
            }
            RefreshDiagram();
            if (_timer == null || _closed)
            {
                return;
            }
            _timer.Stop();
            _timer.Start();
        }

        private void OnPreviewTimer(object sender, EventArgs e)
        {
            DispatcherTimer timer = sender as DispatcherTimer;
            if (timer != null)
            {
                timer.Stop();
            }
            RunPreview();
        }

        /// <summary>
        /// Reports the first row whose text does not parse, with its problem if known, and returns
        /// false so no range is written.
        /// </summary>
        private bool Selected()
        {
            LevelEditor bad = Planes.FirstOrDefault(r => !r.TextValid);
            if (bad == null)
            {
                return true;
            }
            SetError(UiStrings.ag() + bad.Title.ToLower(CultureInfo.CurrentCulture) + UiStrings.aH() + (bad.TextProblem != null ? bad.TextProblem + UiStrings.t() : UiStrings.ah()));
            return false;
        }

        /// <summary>
        /// Rows the user left alone are copied from the original snapshot, so their exact internal
        /// values survive instead of being rebuilt from rounded millimetres. An unlimited level
        /// gets no offset.
        /// </summary>
        private void SpecifyAll(PlanViewRange range)
        {
            for (int j = 0; j < Planes.Count; j++)
            {
                if (Unchanged(j))
                {
                    _original.Apply(range, j);
                    continue;
                }
                LevelEditor row = Planes[j];
                range.SetLevelId(row.Info.Plane, row.SelectedLevel.Id);
                if (!row.SelectedLevel.IsUnlimited)
                {
                    range.SetOffset(row.Info.Plane, PlanViewHelpers.ToInternalUnits(row.WriteMm));
                }
            }
        }

        /// <summary>
        /// A row counts as unchanged when it still holds the same option and its offset is within
        /// half a millimetre. For example, an original of 1199.6 is shown as 1200, and 1200.3 still
        /// counts as unchanged.
        /// </summary>
        private bool Unchanged(int j)
        {
            return Planes[j].SelectedLevel == _initialLevels[j]
                && Math.Abs(Planes[j].OffsetMm - _initialOffsets[j]) < 0.5;
        }

        /// <summary>
        /// Besides checking validity, this re-fetches stale view objects through SyncActive. Any
        /// API exception counts as not alive.
        /// </summary>
        private bool Alive()
        {
            try
            {
                return _doc != null && _doc.IsValidObject && SyncActive() && _target != null
                    && _target.Plan != null && _target.Plan.IsValidObject;
            }
            catch
            {
                return false;
            }
        }

        private bool ActiveAlive()
        {
            try
            {
                return _target != null && _target.ActivePlan != null && _target.ActivePlan.IsValidObject;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Re-fetches the active view by id when the held object is invalid, then does the same for
        /// the range plan. Both must succeed.
        /// </summary>
        private bool SyncActive()
        {
            if (_target == null || _doc == null)
            {
                return false;
            }
            try
            {
                if (_target.ActivePlan == null || !_target.ActivePlan.IsValidObject)
                {
                    _target.ActivePlan = _doc.GetElement(_activeId) as ViewPlan;
                }
                return _target.ActivePlan != null && _target.ActivePlan.IsValidObject && SyncPlan();
            }
            catch
            {
                return false;
            }
        }

        private bool SyncPlan()
        {
            if (_target == null || _doc == null)
            {
                return false;
            }
            try
            {
                if (!_doc.IsValidObject)
                {
                    return false;
                }
                if (_target.Plan == null || !_target.Plan.IsValidObject)
                {
                    _target.Plan = _doc.GetElement(_planId) as ViewPlan;
                }
                return _target.Plan != null && _target.Plan.IsValidObject;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The pending preview timer is stopped first so it cannot fire after Apply. The window
        /// closes only when Apply succeeds.
        /// </summary>
        private void PreviewApply()
        {
            if (_timer != null)
            {
                _timer.Stop();
            }
            if (!Apply())
            {
                return;
            }
            _accepted = true;
            if (OwnerWindow != null)
            {
                OwnerWindow.Close();
            }
        }

        /// <summary>
        /// Restores each row to the original level and exact offset, then calls OnChanged once to
        /// redraw and schedule a preview of the restored values.
        /// </summary>
        private void PreviewRestore()
        {
            for (int j = 0; j < Planes.Count; j++)
            {
                Planes[j].ApplyLevelOffset(_initialLevels[j], _initialExact[j]);
            }
            OnChanged();
        }

        private bool HasTemplate(ViewPlan plan)
        {
            try
            {
                PlanViewState info = PlanViewHelpers.BuildPlanState(_doc, plan);
                return info != null && info.ByTemplate;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Text for the reload note. It is null when nothing was reloaded, so NoteJoiner leaves it
        /// out.
        /// </summary>
        private string Uncertain(ViewChange reason)
        {
            switch (reason)
            {
                case ViewChange.View:
                    return UiStrings.aa() + ViewName + UiStrings.at();
                case ViewChange.Template:
                    return UiStrings.ak() + (_target.TemplateName ?? string.Empty) + UiStrings.aU();
                case ViewChange.Retarget:
                    return UiStrings.au() + ViewName + UiStrings.aV();
                default:
                    return null;
            }
        }

        public WatchMode WatchMode
        {
            get { return WatchMode.Restack; }
        }

        public bool WatchOwnEdits
        {
            get { return false; }
        }

        public bool IsWatching(ModelChange change)
        {
            return change != null && Watching && WatchFlags.FromModelChange(change, this).Any;
        }

        private bool Watching
        {
            get { return _doc != null && _target != null && _follow != null; }
        }

        /// <summary>
        /// Deletion of the view or template stops everything in LoseTarget. Otherwise the objects
        /// are re-fetched, and if the view had been lost, the reason for its return is recorded. A
        /// touched view or plan is checked for a range source that moved elsewhere, and while one
        /// is detached other changes are ignored. _levelIds is copied before CaptureLevels replaces
        /// it, so RestoreBase can tell which levels vanished. Level options are synced again after
        /// FollowRange and RestoreBase because those may add Unknown entries.
        /// </summary>
        public void ModelChanged(ModelChange change)
        {
            if (change == null || !Watching)
            {
                return;
            }
            WatchFlags touch = WatchFlags.FromModelChange(change, this);
            if (!touch.Any)
            {
                return;
            }
            bool edited = touch.ViewTouched;
            bool planEdited = touch.PlanTouched;
            bool levels = touch.Levels;
            if (touch.ViewGone || touch.PlanGone)
            {
                LoseTarget(touch.ViewGone);
                return;
            }
            if (!SyncActive())
            {
                return;
            }
            // Reload reason: View if the view itself came back, Template if its template did, None
            // if nothing was lost.
            ViewChange changed = _gone
                ? (_goneView ? ViewChange.View : ViewChange.Template)
                : ViewChange.None;
            _gone = false;
            if (edited || planEdited)
            {
                if (Retargeted())
                {
                    OnRetargeted();
                    return;
                }
                if (_retargeted)
                {
                    _retargeted = false;
                    changed = ViewChange.Retarget;
                }
                RetargetView();
            }
            else if (_retargeted)
            {
                return;
            }
            bool reloaded = changed != ViewChange.None;
            if (reloaded)
            {
                ClearStatus();
                RearmPreview();
            }
            List<Autodesk.Revit.DB.Level> fresh = null;
            HashSet<long> removed = null;
            if (levels)
            {
                // Holds every level id known before this change, not only deleted ones.
                // RestoreBase compares it with the fresh list.
                removed = new HashSet<long>(_levelIds.Select(i => ElementIdKeys.ToKey(i)));
                fresh = PlanViewHelpers.GetLevelsByElevation(_doc);
                CaptureLevels(fresh);
            }
            if (planEdited || levels || reloaded)
            {
                FollowRange();
            }
            string retrack = null;
            string template;
            if (levels)
            {
                RestoreBase(removed, fresh);
                retrack = ReappearBase(fresh);
                for (int j = 0; j < Planes.Count; j++)
                {
                    Planes[j].SyncLevels(Options(Planes[j], j, fresh));
                }
            }
            // New notes are put in front of any existing watch note instead of replacing it.
            template = NoteJoiner.Join(new[] { Uncertain(changed), retrack });
            if (template != null)
            {
                WatchNote = NoteJoiner.Join(new[] { template, WatchNote });
            }
            RefreshDiagram();
        }

        /// <summary>
        /// Runs once per loss. The preview timer stops, adopt and watch notes are cleared, and the
        /// error names the missing view or template. RearmPreview makes commands see that
        /// CanPreview is now false.
        /// </summary>
        private void LoseTarget(bool view)
        {
            if (_gone)
            {
                return;
            }
            _gone = true;
            _goneView = view;
            if (_timer != null)
            {
                _timer.Stop();
            }
            WatchNote = null;
            CanAdopt = false;
            SetError(view
                ? UiStrings.aa() + ViewName + UiStrings.aW()
                : UiStrings.ak() + (_target.TemplateName ?? string.Empty) + UiStrings.av());
            RearmPreview();
        }

        /// <summary>
        /// True when the active view now takes its range from a different plan, or none. If reading
        /// the state throws, this returns false and the current target is kept.
        /// </summary>
        private bool Retargeted()
        {
            PlanViewState current;
            try
            {
                current = PlanViewHelpers.BuildPlanState(_doc, _target.ActivePlan);
            }
            catch
            {
                return false;
            }
            return current == null || current.Plan == null
                || ElementIdKeys.ToKey(current.Plan.Id) != ElementIdKeys.ToKey(_planId);
        }

        /// <summary>
        /// Refreshes the displayed names and the template flag after the view changed. Failures are
        /// ignored and the previous values kept.
        /// </summary>
        private void RetargetView()
        {
            try
            {
                ViewName = _target.ActivePlan.Name;
                if (_target.ByTemplate)
                {
                    _target.TemplateName = _target.Plan.Name;
                    OnPropertyChanged(UiStrings.aY());
                }
                ElementId id = _target.ActivePlan.ViewTemplateId;
                _viewHasTemplate = id != null && id != ElementId.InvalidElementId;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Raises a change for a property named by UiStrings and re-queries commands after a state
        /// change that affects preview availability.
        /// </summary>
        private void RearmPreview()
        {
            OnPropertyChanged(UiStrings.ay());
            CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// Re-reads the active view's associated level. Without one, the elevation is 0 and the id
        /// invalid, and RefreshDiagram hides the diagram. Each row's options are then rebuilt
        /// against the new level list.
        /// </summary>
        private void CaptureLevels(List<Autodesk.Revit.DB.Level> levels)
        {
            CaptureElevations(levels);
            Autodesk.Revit.DB.Level baseLevel = null;
            try
            {
                baseLevel = _target.ActivePlan.GenLevel;
            }
            catch
            {
            }
            _hasBaseLevel = baseLevel != null;
            _baseElevMm = _hasBaseLevel ? PlanViewHelpers.FromInternalUnits(baseLevel.Elevation) : 0;
            BaseLevelName = _hasBaseLevel ? baseLevel.Name : null;
            _baseLevelId = _hasBaseLevel ? baseLevel.Id : ElementId.InvalidElementId;
            for (int j = 0; j < Planes.Count; j++)
            {
                Planes[j].SyncLevels(Options(Planes[j], j, levels));
            }
        }

        private void CaptureElevations(List<Autodesk.Revit.DB.Level> levels)
        {
            _levelElevationsMm.Clear();
            _levelNames.Clear();
            _levelStories.Clear();
            foreach (Autodesk.Revit.DB.Level level in levels)
            {
                _levelElevationsMm.Add(PlanViewHelpers.FromInternalUnits(level.Elevation));
                _levelNames.Add(level.Name);
                _levelStories.Add(InPlans(level));
            }
            _levelIds = levels.Select(l => l.Id).ToList();
        }

        /// <summary>
        /// A level counts as a building story unless the parameter exists, has a value and is 0.
        /// Read errors also count as a story.
        /// </summary>
        private static bool InPlans(Autodesk.Revit.DB.Level level)
        {
            try
            {
                Autodesk.Revit.DB.Parameter p = level.get_Parameter(
                    BuiltInParameter.LEVEL_IS_BUILDING_STORY);
                return p == null || !p.HasValue || p.AsInteger() != 0;
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Rebuilds a row's option list while keeping existing option objects, so the row's
        /// selection and the reference comparison in Unchanged stay valid. Unknown entries, and
        /// Unlimited on planes that forbid it, survive only if selected or original. Explicit
        /// options are updated in place from live levels. Options for deleted levels are kept only
        /// if selected or original. For example, a deleted level that the cut line still uses stays
        /// at the end of the list.
        /// </summary>
        private List<ViewRangeOption> Options(LevelEditor row, int index, List<Autodesk.Revit.DB.Level> levels)
        {
            List<ViewRangeOption> fresh = row.Levels.ToList();
            HashSet<ViewRangeOption> valid = new HashSet<ViewRangeOption> { row.SelectedLevel, _initialLevels[index] };
            List<ViewRangeOption> result = new List<ViewRangeOption>();
            foreach (ViewRangeOption option in fresh)
            {
                if ((option.Kind == NeighborScope.Unknown || option.Kind == NeighborScope.Unlimited && !row.Info.AllowsUnlimited) && valid.Contains(option))
                {
                    result.Add(option);
                }
            }
            ViewRangeOption current = fresh.FirstOrDefault(o => o.Kind == NeighborScope.Current) ?? ViewRangeOption.CreateCurrent(_baseLevelName);
            current.SetLabel(_baseLevelName);
            result.Add(current);
            result.Add(fresh.FirstOrDefault(o => o.Kind == NeighborScope.Above) ?? ViewRangeOption.CreateLevelAbove());
            result.Add(fresh.FirstOrDefault(o => o.Kind == NeighborScope.Below) ?? ViewRangeOption.CreateLevelBelow());
            if (row.Info.AllowsUnlimited)
            {
                result.Add(fresh.FirstOrDefault(o => o.Kind == NeighborScope.Unlimited) ?? ViewRangeOption.CreateUnlimited());
            }
            Dictionary<long, ViewRangeOption> explicitOld = new Dictionary<long, ViewRangeOption>();
            foreach (ViewRangeOption option in fresh)
            {
                if (option.Kind == NeighborScope.Explicit)
                {
                    explicitOld[ElementIdKeys.ToKey(option.Id)] = option;
                }
            }
            foreach (Autodesk.Revit.DB.Level level in levels)
            {
                long id = ElementIdKeys.ToKey(level.Id);
                ViewRangeOption option;
                if (explicitOld.TryGetValue(id, out option))
                {
                    option.SetFromLevel(level);
                    explicitOld.Remove(id);
                }
                else
                {
                    option = ViewRangeOption.CreateForLevel(level);
                }
                result.Add(option);
            }
            foreach (ViewRangeOption leftover in explicitOld.Values)
            {
                if (valid.Contains(leftover))
                {
                    result.Add(leftover);
                }
            }
            return result;
        }

        /// <summary>
        /// Compares the view's actual range with the key this editor would write. InSync clears any
        /// pending conflict. Conflict keeps the user's values but makes the outside range the new
        /// original and offers "adopt". Follow returns to an earlier snapshot and loads the view's
        /// range into the rows. Any other result records the outside range as both original and row
        /// values, with a note.
        /// </summary>
        private void FollowRange()
        {
            PlanViewRange range;
            try
            {
                range = _target.Plan.GetViewRange();
            }
            catch
            {
                return;
            }
            LevelOffsetSnapshot real = LevelOffsetSnapshot.Capture(range);
            int at;
            switch (_follow.Resolve(real.Key, RealKey(), BaseMoving(), out at))
            {
                case SyncStatus.InSync:
                    if (CanAdopt)
                    {
                        WatchNote = null;
                        CanAdopt = false;
                    }
                    break;
                case SyncStatus.Conflict:
                    RememberReal(real);
                    WatchNote = UiStrings.aZ();
                    CanAdopt = true;
                    break;
                case SyncStatus.Follow:
                    ForgetCut(at);
                    AdoptBase(range);
                    WatchNote = null;
                    break;
                default:
                    RememberReal(real);
                    AdoptBase(range);
                    WatchNote = UiStrings.az();
                    break;
            }
        }

        /// <summary>
        /// An edit counts as in progress while the mouse is held on a row, a preview runs, a
        /// preview is queued or any row text is invalid. FollowRange and RestoreBase then avoid
        /// overwriting the rows.
        /// </summary>
        private bool BaseMoving()
        {
            return _pressing && Mouse.LeftButton == MouseButtonState.Pressed
                || _preview.Busy
                || _timer != null && _timer.IsEnabled
                || Planes.Any(p => !p.TextValid);
        }

        /// <summary>
        /// Writes the current rows onto a freshly read range and returns its key, which is what the
        /// view would hold if the editor's values were applied. Returns null on failure.
        /// </summary>
        private string RealKey()
        {
            try
            {
                PlanViewRange range = _target.Plan.GetViewRange();
                SpecifyAll(range);
                return LevelOffsetSnapshot.Capture(range).Key;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Loads the view's levels and offsets into every row, adding Unknown options for levels no
        /// longer listed. An error on the status line gives way to the preset note.
        /// </summary>
        private void AdoptBase(PlanViewRange range)
        {
            if (_timer != null)
            {
                _timer.Stop();
            }
            for (int j = 0; j < Planes.Count; j++)
            {
                LevelEditor row = Planes[j];
                PlanViewOption info = row.Info;
                row.SetLevelAndOffset(FindOption(row, range.GetLevelId(info.Plane)),
                    PlanViewHelpers.FromInternalUnits(range.GetOffset(info.Plane)));
            }
            CanAdopt = false;
            if (HasError)
            {
                StatusText = _presetNote;
                HasError = false;
            }
            RefreshDiagram();
        }

        /// <summary>
        /// Opens a new epoch. The snapshot is appended right after it, so its index in _bases lines
        /// up with the epoch, and it becomes the original.
        /// </summary>
        private void RememberReal(LevelOffsetSnapshot real)
        {
            _follow.StartEra(real.Key);
            _bases.Add(real);
            CompareToOriginal(real);
        }

        /// <summary>
        /// Ignores the current epoch and indexes outside _bases; otherwise switches the original
        /// back to that epoch's snapshot.
        /// </summary>
        private void ForgetCut(int at)
        {
            if (at == _follow.Epoch || at < 0 || at >= _bases.Count)
            {
                return;
            }
            _follow.SetEpoch(at);
            CompareToOriginal(_bases[at]);
        }

        /// <summary>
        /// Rebases every row's initial values on the snapshot. Displayed offsets are rounded to
        /// whole mm for Unchanged, so an exact 1199.6 is stored as 1200.
        /// </summary>
        private void CompareToOriginal(LevelOffsetSnapshot cut)
        {
            _original = cut;
            for (int j = 0; j < Planes.Count; j++)
            {
                _initialLevels[j] = FindOption(Planes[j], cut.GetLevel(j));
                _initialExact[j] = PlanViewHelpers.FromInternalUnits(cut.GetOffset(j));
                _initialOffsets[j] = NumberFormat.RoundToWhole(_initialExact[j]);
            }
        }

        /// <summary>
        /// Returns the row's option with this id, or creates an Unlimited or Unknown option and
        /// adds it to the row so the value can be shown.
        /// </summary>
        private static ViewRangeOption FindOption(LevelEditor row, ElementId id)
        {
            ViewRangeOption option = row.Levels.FirstOrDefault(o => o.Id == id);
            if (option != null)
            {
                return option;
            }
            option = id == PlanViewRange.Unlimited ? ViewRangeOption.CreateUnlimited() : ViewRangeOption.CreateUnknown(id);
            row.AddLevel(option);
            return option;
        }

        /// <summary>
        /// Finds levels used by the original that existed before this change and are now gone. If
        /// any are, the current real range becomes the new original and the pair of epochs is
        /// pushed so ReappearBase can undo it. Rows follow the view only when no edit is in
        /// progress, and the note mentions a pending conflict if one exists.
        /// </summary>
        private void RestoreBase(HashSet<long> removed, List<Autodesk.Revit.DB.Level> now)
        {
            HashSet<long> have = new HashSet<long>(now.Select(l => ElementIdKeys.ToKey(l.Id)));
            HashSet<long> missing = new HashSet<long>();
            for (int j = 0; j < Planes.Count; j++)
            {
                long id = ElementIdKeys.ToKey(_original.GetLevel(j));
                if (removed.Contains(id) && !have.Contains(id))
                {
                    missing.Add(id);
                }
            }
            if (missing.Count == 0)
            {
                return;
            }
            PlanViewRange range;
            try
            {
                range = _target.Plan.GetViewRange();
            }
            catch
            {
                return;
            }
            LevelOffsetSnapshot real = LevelOffsetSnapshot.Capture(range);
            int was = _follow.Epoch;
            RememberReal(real);
            _lostBases.Add(new LostBase { Epoch = _follow.Epoch, Before = was, Levels = missing });
            if (!BaseMoving())
            {
                AdoptBase(range);
            }
            // The note starts with a fixed prefix that ReappearBase looks for when replacing it.
            WatchNote = UiStrings.BA() + (CanAdopt ? UiStrings.Ba() : string.Empty);
        }

        /// <summary>
        /// Pops rebases from the top while all of their levels exist again. The first one still
        /// missing stops the loop, so rebases undo in reverse order. For example, after deleting L2
        /// then L3, restoring only L2 changes nothing, while restoring L3 later pops both. The
        /// original goes back to the earlier epoch only if the popped epoch is the current one.
        /// </summary>
        private string ReappearBase(List<Autodesk.Revit.DB.Level> now)
        {
            if (_lostBases.Count == 0)
            {
                return null;
            }
            HashSet<long> live = new HashSet<long>(now.Select(l => ElementIdKeys.ToKey(l.Id)));
            bool restored = false;
            while (_lostBases.Count > 0)
            {
                LostBase miss = _lostBases[_lostBases.Count - 1];
                if (!miss.Levels.All(live.Contains))
                {
                    break;
                }
                _lostBases.RemoveAt(_lostBases.Count - 1);
                _follow.ClearOriginal(miss.Epoch);
                if (_follow.Epoch == miss.Epoch)
                {
                    ForgetCut(miss.Before);
                    restored = true;
                }
            }
            if (!restored)
            {
                return null;
            }
            // Only a note this code created for a deleted level is replaced. Other watch notes
            // stay.
            if (WatchNote != null && WatchNote.StartsWith(UiStrings.BA(), StringComparison.Ordinal))
            {
                WatchNote = CanAdopt ? UiStrings.aZ() : null;
            }
            return UiStrings.BB();
        }

        /// <summary>
        /// One rebase: the epoch it created, the epoch before it, and the level keys whose return
        /// undoes it.
        /// </summary>
        private sealed class LostBase
        {
            public int Epoch;

            public int Before;

            public HashSet<long> Levels;
        }

        /// <summary>
        /// Which watched elements a model change affected. A change marked Whole sets every touch
        /// flag.
        /// </summary>
        private struct WatchFlags
        {
            public bool ViewGone;

            public bool PlanGone;

            public bool ViewTouched;

            public bool PlanTouched;

            public bool Levels;

            public bool Any
            {
                get { return ViewGone || PlanGone || ViewTouched || PlanTouched || Levels; }
            }

            public static WatchFlags FromModelChange(ModelChange change, PlanRangeEditor model)
            {
                return new WatchFlags
                {
                    ViewGone = change.Involves(model._activeId),
                    PlanGone = model._target.ByTemplate && change.Involves(model._planId),
                    ViewTouched = change.Whole || change.Touches(model._activeId)
                        || change.References(model._activeId),
                    PlanTouched = change.Whole || change.Touches(model._planId)
                        || change.References(model._planId),
                    Levels = change.Whole
                        || change.Involves(new[] { BuiltInCategory.OST_Levels })
                        || change.Involves(model._levelIds)
                };
            }
        }

        /// <summary>
        /// Reason passed to Uncertain when the target is reloaded after a model change.
        /// </summary>
        private enum ViewChange
        {
            None,
            View,
            Template,
            Retarget
        }

        public string OtherViewNote
        {
            get { return _otherNote; }
            private set
            {
                if (Set(ref _otherNote, value))
                {
                    OnPropertyChanged(UiStrings.BC());
                    CommandManager.InvalidateRequerySuggested();
                }
            }
        }

        public bool HasOtherView
        {
            get { return !string.IsNullOrEmpty(_otherNote); }
        }

        public bool CanSwitch
        {
            get { return _canSwitch; }
            private set
            {
                if (Set(ref _canSwitch, value))
                {
                    CommandManager.InvalidateRequerySuggested();
                }
            }
        }

        public event Action<PlanRangeEditor> Switched;

        /// <summary>
        /// Switching without asking is allowed when this is no plan editor, there is no tracker, or
        /// no preview was written and no edit is under way.
        /// </summary>
        private bool Clean
        {
            get { return !IsPlan || _follow == null || (!_follow.WroteAny && !BaseMoving()); }
        }

        /// <summary>
        /// Called when Revit activates another view. Returning to this editor's own view clears the
        /// offer. If nothing needs keeping and the new view is a plan (or this editor has no plan),
        /// this editor closes without pushing back and a replacement is returned. Otherwise the
        /// user gets a note, and a switch button only when the new view is a plan.
        /// </summary>
        public PlanRangeEditor CheckOtherView(Autodesk.Revit.DB.View view)
        {
            if (_closed || _accepted || view == null || _doc == null)
            {
                return null;
            }
            ElementId id;
            try
            {
                id = view.Id;
            }
            catch
            {
                return null;
            }
            if (id == null)
            {
                return null;
            }
            if (_activeId != null && ElementIdKeys.ToKey(id) == ElementIdKeys.ToKey(_activeId))
            {
                OtherViewNote = null;
                CanSwitch = false;
                return null;
            }
            bool isPlan;
            string name;
            try
            {
                isPlan = PlanViewHelpers.BuildPlanState(_doc, view) != null;
                name = view.Name ?? string.Empty;
            }
            catch
            {
                return null;
            }
            if (Clean && (isPlan || !IsPlan))
            {
                CloseAt(false);
                return new PlanRangeEditor(_uidoc, view);
            }
            CanSwitch = isPlan;
            OtherViewNote = isPlan
                ? UiStrings.BD() + ViewName + UiStrings.Bd() + name + UiStrings.Be() + ViewName + UiStrings.BF()
                : UiStrings.BD() + ViewName + UiStrings.Bd() + name + UiStrings.BE();
            return null;
        }

        /// <summary>
        /// Closes with pushback, builds an editor for the now active view, and hands it to the
        /// Switched subscriber. The replacement is built even if nobody listens.
        /// </summary>
        private void SwitchToActive()
        {
            if (_closed || _accepted || _uidoc == null)
            {
                return;
            }
            Autodesk.Revit.DB.View view;
            try
            {
                view = _uidoc.ActiveView;
            }
            catch
            {
                return;
            }
            if (view == null)
            {
                return;
            }
            CloseAt(true);
            PlanRangeEditor replacement = new PlanRangeEditor(_uidoc, view);
            Action<PlanRangeEditor> swap = Switched;
            if (swap == null)
            {
                return;
            }
            swap(replacement);
        }

        /// <summary>
        /// Whether a preview was written is read before _closed is set, because setting _closed
        /// first would always report false. PushBack runs only when asked and something was
        /// written.
        /// </summary>
        private void CloseAt(bool keep)
        {
            if (_timer != null)
            {
                _timer.Stop();
            }
            bool moved = !_closed && !_accepted && _follow != null && _follow.WroteAny;
            _closed = true;
            if (keep && moved)
            {
                PushBack();
            }
        }

        private bool _diagramAvailable;

        private SectionScale _section;

        public bool DiagramAvailable
        {
            get { return _diagramAvailable; }
            private set
            {
                if (Set(ref _diagramAvailable, value))
                {
                    OnPropertyChanged(UiStrings.Bg());
                }
            }
        }

        public bool DiagramMissing
        {
            get { return !_diagramAvailable; }
        }

        public SectionScale Section
        {
            get { return _section; }
            private set { Set(ref _section, value); }
        }

        /// <summary>
        /// Builds the diagram from elevations relative to the associated level. That level gets
        /// exactly 0 and the base flag. When it is not in the list, a synthetic base story is
        /// added. A row with a known elevation is placed at its pixel. A row without one sits at
        /// the top edge if it is the top plane, else at the bottom edge, with a hint instead of a
        /// number. Example: base at 3000 mm, cut line Current + 1200 gives a label of +1200.
        /// </summary>
        private void RefreshDiagram()
        {
            if (!_hasBaseLevel)
            {
                DiagramAvailable = false;
                Section = null;
                return;
            }
            DiagramAvailable = true;
            Dictionary<SectionPart, double?> elevations = new Dictionary<SectionPart, double?>();
            foreach (LevelEditor p in Planes)
            {
                elevations[p.Kind] = Compute(p);
            }
            List<LevelInfo> stories = new List<LevelInfo>();
            for (int j = 0; j < _levelElevationsMm.Count; j++)
            {
                bool based = j < _levelIds.Count && _levelIds[j] == _baseLevelId;
                stories.Add(new LevelInfo(based ? 0 : _levelElevationsMm[j] - _baseElevMm, j < _levelNames.Count ? _levelNames[j] : null, j < _levelStories.Count && _levelStories[j], based));
            }
            if (!stories.Any(s => s.IsView))
            {
                stories.Add(new LevelInfo(0, _baseLevelName, true, true));
            }
            SectionScale diagram = SectionScale.Build(stories, Val(SectionPart.Top, elevations),
                Val(SectionPart.CutLine, elevations), Val(SectionPart.Bottom, elevations),
                Val(SectionPart.Depth, elevations), _ceilingPlan, DiagramHeight);
            MmPerPixel = diagram.MmPerPixel;
            foreach (LevelEditor row in Planes)
            {
                double? given = elevations[row.Kind];
                double range = given.HasValue ? diagram.MmToPixel(given.Value) : row.Kind == SectionPart.Top ? RowHalf : DiagramHeight - RowHalf;
                row.SetLineMark(range - RowHalf, given.HasValue ? NumberFormat.FormatWithSign(given.Value) : ElevationHint(row));
            }
            Section = diagram;
        }

        public double MmPerPixel { get; private set; }

        private static string ElevationHint(LevelEditor row)
        {
            return row.SelectedLevel == null || !row.SelectedLevel.IsUnlimited ? UiStrings.Bh() : UiStrings.BI();
        }

        /// <summary>
        /// Elevation relative to the associated level, plus the row offset. Null for unlimited or
        /// unknown levels, or when no neighbour level exists. Example: Explicit level at 6000 with
        /// base 3000 and offset -500 gives 2500.
        /// </summary>
        private double? Compute(LevelEditor row)
        {
            ViewRangeOption option = row.SelectedLevel;
            if (option == null || option.IsUnlimited)
            {
                return null;
            }
            double? elevation;
            switch (option.Kind)
            {
                case NeighborScope.Current:
                    elevation = 0;
                    break;
                case NeighborScope.Above:
                    elevation = Neighbour(true);
                    break;
                case NeighborScope.Below:
                    elevation = Neighbour(false);
                    break;
                case NeighborScope.Explicit:
                    elevation = option.AbsElevationMm - _baseElevMm;
                    break;
                default:
                    return null;
            }
            if (!elevation.HasValue)
            {
                return null;
            }
            return elevation.Value + row.OffsetMm;
        }

        /// <summary>
        /// Nearest level more than 1 mm above or below the associated level, so levels at its own
        /// height are skipped. Relative elevations 0, 0.5, 3000 give 3000 above and null below.
        /// </summary>
        private double? Neighbour(bool above)
        {
            List<double> elevations = _levelElevationsMm.Select(Relative).ToList();
            if (above)
            {
                List<double> better = elevations.Where(e => e > 1).OrderBy(e => e).ToList();
                return better.Count <= 0 ? null : (double?)better[0];
            }
            List<double> lower = elevations.Where(e => e < -1).OrderByDescending(e => e).ToList();
            return lower.Count <= 0 ? null : (double?)lower[0];
        }

        /// <summary>
        /// Text is shown only when the view has a template that does not control the range.
        /// </summary>
        private string TemplateNoteText()
        {
            if (_target == null || _target.ByTemplate || !_viewHasTemplate)
            {
                return string.Empty;
            }
            return UiStrings.Bi();
        }

        private void SetError(string text)
        {
            StatusText = text;
            HasError = true;
        }

        /// <summary>
        /// Clearing returns the status line to the preset note, if any, rather than to empty.
        /// </summary>
        private void ClearStatus()
        {
            StatusText = _presetNote;
            HasError = false;
            WatchNote = null;
            CanAdopt = false;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged(string name)
        {
            PropertyChangedEventHandler changed = PropertyChanged;
            if (changed != null)
            {
                changed(this, new PropertyChangedEventArgs(name));
            }
        }

        /// <summary>
        /// Compares with the default comparer, so an unchanged assignment raises no notification
        /// and returns false. Callers use that return to raise dependent notifications.
        /// </summary>
        private bool Set<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string name = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
            {
                return false;
            }
            field = value;
            OnPropertyChanged(name);
            return true;
        }

        private void ExecuteApply(object parameter)
        {
            PreviewApply();
        }

        private bool CanApply(object parameter)
        {
            return CanPreview && !_accepted;
        }

        private void ExecuteReset(object parameter)
        {
            PreviewRestore();
        }

        private bool CanReset(object parameter)
        {
            return CanPreview;
        }

        private void ExecuteAdopt(object parameter)
        {
            FillReal();
        }

        private bool CanTakeReal(object parameter)
        {
            return CanPreview && CanAdopt;
        }

        private void ExecuteSwitch(object parameter)
        {
            SwitchToActive();
        }

        private bool CanSwitchView(object parameter)
        {
            return !_closed && !_accepted && CanSwitch;
        }

        private void ExecuteShowOwn(object parameter)
        {
            ShowOwnView();
        }

        private bool CanShowOwn(object parameter)
        {
            return !_closed && HasOtherView && IsPlan;
        }

        /// <summary>
        /// Applies the edited range when Revit closes while this editor is still open and not
        /// accepted.
        /// </summary>
        private void OnApplicationClosing(UIApplication app)
        {
            if (_closed || _accepted)
            {
                return;
            }
            Apply();
        }

        private void OnViewActivated(UIApplication app)
        {
            PushBack();
        }

        private static double? Val(SectionPart band, Dictionary<SectionPart, double?> elevations)
        {
            double? value;
            if (!elevations.TryGetValue(band, out value))
            {
                return null;
            }
            return value;
        }

        private double Relative(double absoluteMm)
        {
            return absoluteMm - _baseElevMm;
        }
    }
}

/*
 * Drives the WPF dialog for one of three layout tools (split, rotate, or the default elevation
 * align) over the current Revit selection. The constructor fixes the tool, builds the commands and
 * a PipeScheme whose Edited event feeds values back into the matching text property, and restores
 * the value saved for that tool. Picked items live in two TrackedLists, and only the one for the
 * tool is filled: rotate uses elements, the others MEP curves. Run rereads the list, checks the
 * input, saves the value, calls the MepCurveUtils operation and reports the outcome in StatusText
 * and a dialog.
 */
using System.Linq;
using System.Windows.Input;
using App.Strings;
using A = Autodesk.Revit.UI;
using B = AlraDex.Core.Watch;
using C = Autodesk.Revit.DB;
using R = Autodesk.Revit.DB.Mechanical;
using S = AlraDex.Core;
using U = Autodesk.Revit.DB.Plumbing;
using W = System.Windows;
using X = Autodesk.Revit.DB.Electrical;
using Y = AlraDex.Core.Views;
using Z = System.Windows.Input;

namespace Layout {

    public class LayoutViewModel
            : System.ComponentModel.INotifyPropertyChanged, B.IWatchesModel {

        private readonly A.UIDocument _uidoc;
        private readonly C.Document _doc;
        private readonly LayoutAction _tool;

        /// <summary>
        /// Curves for split and align, elements for rotate; Pick empties whichever list the tool
        /// does not use.
        /// </summary>
        private readonly TrackedList<C.MEPCurve> _curves = new TrackedList<C.MEPCurve>();
        private readonly TrackedList<C.Element> _elements = new TrackedList<C.Element>();
        /// <summary>
        /// Pending change notes: Pick clears it, ModelChanged feeds it deleted and restored items,
        /// and Probe and Run send their status text through its Say.
        /// </summary>
        private readonly ChangeTracker<long> _untold
                = ChangeMessages.CreatePendingChanges();

        /// <summary>
        /// Items the element selection turned away; only rotate updates it, and RefreshScope only
        /// shows it for rotate.
        /// </summary>
        private int _rejected;

        public W.Window OwnerWindow { get; set; }

        public string ScopeText { get; private set; } = string.Empty;

        /// <summary>
        /// Longest pipe or duct in the selection in mm, refreshed only for split and null when none
        /// has a length.
        /// </summary>
        private System.Nullable<double> _longestSplitMm;

        private string _elevation = StringTable.GetString65();
        private double _elevationMm = 0;
        private bool _elevationOk = true;

        private string _piece = StringTable.GetString66();
        /// <summary>
        /// Default cut length, also used when a stored split value is zero or negative.
        /// </summary>
        private double _pieceMm = 6000d;
        private bool _pieceOk = true;

        private string _angle = StringTable.GetString67();
        private double _angleDeg = 90.0;
        private bool _angleOk = true;

        public LayoutViewModel(A.UIDocument uidoc, LayoutAction tool) {
            _uidoc = uidoc;
            _doc = uidoc == null ? null : uidoc.Document;
            _tool = tool;

            // PickCommand opens the interactive picker (Take), RunCommand needs at least one item
            // for the tool, and TakeCommand reads an elevation (Probe) and needs picked curves.
            PickCommand = new RelayCommand(_ => Take(), null);
            RunCommand = new RelayCommand(_ => Run(),
                              _ => Count > 0);
            TakeCommand = new RelayCommand(_ => Probe(),
                              _ => _curves.Count > 0);

            Scheme = new PipeScheme(tool)
            {
                ElevationMm = _elevationMm,
                PieceMm = _pieceMm,
                AngleDeg = _angleDeg
            };
            // Scheme is built before any text setter runs, so the restored value below also
            // reaches it.
            Scheme.Edited += ApplyEditedValue;

            // The saved value is keyed by the tool name; for split a value of 0 or less falls back
            // to 6000 mm, so a cut length that Piece would reject is not restored.
            var stored = ToolFileStore.LoadValue(_tool.ToString());
            if (stored.HasValue)
                ApplyEditedValue(_tool == LayoutAction.Split && stored.Value <= 0 ? _pieceMm : stored.Value);
        }

        private void Memorise() {
            // Saves only the active tool's number, which the constructor reloads next time.
            switch (_tool) {
                case LayoutAction.Split:  ToolFileStore.SaveValue(_tool.ToString(), _pieceMm);      break;
                case LayoutAction.Rotate: ToolFileStore.SaveValue(_tool.ToString(), _angleDeg); break;
                default:                  ToolFileStore.SaveValue(_tool.ToString(), _elevationMm);    break;
            }
        }

        public PipeScheme Scheme { get; }

        private void ApplyEditedValue(double e)
        {
            // Routes a number back through the text property, whose setter reparses it, so the
            // flag, field and Scheme stay in step with what is shown.
            switch (_tool)
            {
                case LayoutAction.Split:  Piece = e.ToString(StringTable.GetString65(), System.Globalization.CultureInfo.CurrentCulture); break;
                case LayoutAction.Rotate: Angle = PipeScheme.Format(e); break;
                default:                  Elevation = PipeScheme.Format(e); break;
            }
        }

        public ICommand PickCommand { get; }
        public ICommand RunCommand { get; }
        public ICommand TakeCommand { get; }

        public bool IsAlign { get { return _tool == LayoutAction.Align; } }
        public bool IsSplit { get { return _tool == LayoutAction.Split; } }
        public bool IsRotate { get { return _tool == LayoutAction.Rotate; } }

        public string Title {
            get {
                switch (_tool) {
                    case LayoutAction.Split:  return StringTable.GetString68();
                    case LayoutAction.Rotate: return StringTable.GetString69();
                    default:                  return StringTable.GetString70();
                }
            }
        }

        public string WindowTitle { get { return StringTable.GetString71() + Title; } }

        public string Hint {
            get {
                switch (_tool) {
                    case LayoutAction.Split:  return StringTable.GetString72();
                    case LayoutAction.Rotate: return StringTable.GetString73();
                    default:                  return StringTable.GetString74();
                }
            }
        }

        public string Elevation {
            get { return _elevation; }
            set {
                _elevation = value;
                OnPropertyChanged(StringTable.GetString75());
                // On bad text the flag goes false but the last good value is kept, so Run refuses
                // through ValidationMessage rather than using that number.
                double result;
                _elevationOk = GeometryRules.TryParseMm(value, out result);
                if (_elevationOk) _elevationMm = result;
                if (Scheme != null) Scheme.ElevationMm = _elevationMm;
            }
        }

        public string Piece {
            get { return _piece; }
            set {
                _piece = value;
                OnPropertyChanged(StringTable.GetString76());
                double result;
                // Cut lengths must be positive as well as parseable; "0" or "-5" sets the flag
                // false.
                _pieceOk = GeometryRules.TryParseMm(value, out result) && result > 0;
                if (_pieceOk) _pieceMm = result;
                if (Scheme != null) Scheme.PieceMm = _pieceMm;
            }
        }

        public string Angle {
            get { return _angle; }
            set {
                _angle = value;
                OnPropertyChanged(StringTable.GetString56());
                double result;
                // Angles reuse the millimetre parser, so the same tokens are stripped and only the
                // number is kept.
                _angleOk = GeometryRules.TryParseMm(value, out result);
                if (_angleOk) _angleDeg = result;
                if (Scheme != null) Scheme.AngleDeg = _angleDeg;
            }
        }

        private string _status = string.Empty;

        public string StatusText {
            get { return _status; }
            set { _status = value; OnPropertyChanged(StringTable.GetString77()); }
        }

        private bool NothingPicked {
            // Rotate judges emptiness by elements, the other tools by curves; Count follows the
            // same split.
            get { return IsRotate ? _elements.Count == 0 : _curves.Count == 0; }
        }

        public bool AlignEmpty { get { return IsAlign && NothingPicked; } }
        public bool SplitEmpty { get { return IsSplit && NothingPicked; } }
        public bool RotateEmpty { get { return IsRotate && NothingPicked; } }

        private static System.Nullable<double> MaxPipeLengthMm(System.Collections.Generic.IEnumerable<C.MEPCurve> items) {
            System.Nullable<double> max = null;
            foreach (var curve in items) {
                // Only pipes and ducts with a known length count; a selection with none yields
                // null.
                if (!MepCurveUtils.IsPipeOrDuct(curve))
                    continue;
                var length = MepCurveUtils.GetLengthMm(curve);
                if (length.HasValue && (!max.HasValue || length.Value > max.Value))
                    max = length;
            }
            return max;
        }

        private int Count { get { return IsRotate ? _elements.Count : _curves.Count; } }

        public void Refresh() {
            Pick();
        }

        private void Pick() {
            // A fresh selection drops any pending change notes from the previous one.
            _untold.Clear();
            if (IsRotate) {
                _elements.Select(MepCurveUtils.GetSelectedElements(_uidoc, out _rejected));
                _curves.Select(null);
            }
            else {
                _curves.Select(MepCurveUtils.GetSelectedMepCurves(_uidoc));
                _elements.Select(null);
            }
            if (IsSplit)
                _longestSplitMm = MaxPipeLengthMm(_curves.Items);
            RefreshScope();
        }

        private void RefreshScope() {
            if (IsRotate) {
                ScopeText = _elements.Count == 0 ? StringTable.GetString79() : StringTable.GetString78() + _elements.Count;
                if (_rejected > 0)
                    ScopeText += System.Environment.NewLine + StringTable.GetString80() + _rejected;
                Scheme.PointElements = _elements.Items.Count(e => MepCurveUtils.IsPointElement(e));
            }
            else if (IsSplit) {
                // Items that are not pipes or ducts cannot be cut and are counted apart from the
                // total.
                var tooShort = _curves.Items.Count(
                    c => !MepCurveUtils.IsPipeOrDuct(c));
                ScopeText = _curves.Count == 0 ? StringTable.GetString81() : StringTable.GetString78() + _curves.Count;
                if (tooShort > 0)
                    ScopeText += System.Environment.NewLine + StringTable.GetString82() + tooShort;
                Scheme.LongestMm = _longestSplitMm;
                Scheme.UncutCount = tooShort;
            }
            else
                ScopeText = _curves.Count == 0 ? StringTable.GetString83() : StringTable.GetString78() + _curves.Count;

            OnPropertyChanged(StringTable.GetString84());
            OnPropertyChanged(StringTable.GetString85());
            OnPropertyChanged(StringTable.GetString86());
            OnPropertyChanged(StringTable.GetString87());
            // Makes WPF re-query CanExecute, so Run and Take enable or disable as the counts
            // change.
            CommandManager.InvalidateRequerySuggested();
        }

        public WatchModeKind WatchMode { get { return WatchModeKind.BeforeEdits; } }

        public bool WatchOwnEdits { get { return false; } }

        public void ModelChanged(ModelChangeSet change) {
            if (change == null)
                return;
            // Only the list for the active tool follows model changes.
            var diff = IsRotate
                     ? _elements.ApplyChange(change)
                     : _curves.ApplyChange(change);
            // No effect on the tracked items means no refresh and no status change.
            if (!diff.Any)
                return;
            if (IsSplit)
                _longestSplitMm = MaxPipeLengthMm(_curves.Items);
            RefreshScope();
            // Notes are reconciled before the status is built; deleted and restored counts each
            // add a phrase, joined by the string-table separator, and StatusText is left alone
            // when both counts are zero.
            _untold.Reconcile(string.Empty, diff.Deleted);
            _untold.RecordGained(diff.Restored);

            var reasons = new System.Collections.Generic.List<string>();
            var lostSense = ChangeMessages.DeletedMessage(diff.Deleted.Count);
            if (lostSense != null)
                reasons.Add(lostSense);
            var gainedSense = ChangeMessages.RestoredMessage(diff.Restored.Count);
            if (gainedSense != null)
                reasons.Add(gainedSense);
            if (reasons.Count > 0)
                StatusText = string.Join(StringTable.GetString88(), reasons);
        }

        private int Repick() {
            // Probe and Run treat a nonzero result as items dropped and report it; with 0 nothing
            // is refreshed.
            var gathered = IsRotate ? _elements.Reload() : _curves.Reload();
            if (gathered == 0)
                return 0;
            if (IsSplit)
                _longestSplitMm = MaxPipeLengthMm(_curves.Items);
            RefreshScope();
            return gathered;
        }

        private void Take() {
            AlraDex.Core.Views.ModelPicker.PickResult result = AlraDex.Core.Views.ModelPicker.Pick(OwnerWindow, _uidoc, StringTable.GetString89(), null);
            // An error shows in a dialog and leaves the selection as it was; an unchanged pick
            // does nothing.
            if (!string.IsNullOrEmpty(result.Error)) {
                AlraDex.Core.Views.TelretiaDialog.Message(OwnerWindow, result.Error, WindowTitle);
                return;
            }
            if (!result.Changed)
                return;

            Pick();
            StatusText = result.Summary;
        }

        private void Probe()
        {
            var gathered = Repick();
            // Checks curves even for rotate, matching TakeCommand's CanExecute.
            if (_curves.Count == 0)
            {
                if (gathered > 0)
                    StatusText = _untold.Say(StringTable.GetString90() + gathered + StringTable.GetString91());
                return;
            }
            var note = ChangeMessages.DeletedMessage(gathered);
            // Only the first picked curve is measured.
            var level = MepCurveUtils.GetMidElevationMm(_curves.Items[0]);
            if (!level.HasValue)
            {
                StatusText = _untold.Say(note, StringTable.GetString92());
                return;
            }
            // Written through the Elevation setter, so the value is reparsed and pushed into
            // Scheme like a typed one.
            Elevation = level.Value.ToString(StringTable.GetString64(), System.Globalization.CultureInfo.CurrentCulture);
            StatusText = _untold.Say(note, StringTable.GetString93());
        }

        private void Run() {
            var gathered = Repick();
            // If reloading left nothing, only the count of dropped items is reported.
            if (Count == 0) {
                if (gathered > 0)
                    StatusText = _untold.Say(StringTable.GetString90() + gathered + StringTable.GetString91());
                return;
            }

            var problem = ApprovalProblem();
            if (problem != null) {
                AlraDex.Core.Views.TelretiaDialog.Message(OwnerWindow, problem, WindowTitle);
                return;
            }

            // A whole number of turns would move nothing: 720 % 360 and -360 % 360 both give 0.
            if (IsRotate && global::System.Math.Abs(_angleDeg % 360d) < 1e-09) {
                StatusText = _untold.Say(StringTable.GetString94());
                return;
            }

            // The value is saved before the operation runs, so it is kept even when the edit
            // fails.
            Memorise();

            OperationReport result;
            switch (_tool) {
                case LayoutAction.Split:
                    // The items are copied with ToList before the model is edited.
                    result = MepCurveUtils.SplitCurves(_doc, System.Linq.Enumerable.ToList(_curves.Items), _pieceMm);
                    break;
                case LayoutAction.Rotate:
                    result = MepCurveUtils.RotateElements(_doc, System.Linq.Enumerable.ToList(_elements.Items), _angleDeg);
                    break;
                default:
                    result = MepCurveUtils.AlignCurves(_doc, System.Linq.Enumerable.ToList(_curves.Items), _elevationMm);
                    break;
            }

            // Each item dropped on reload becomes one skip with a failure line, so the summary
            // accounts for it.
            for (int n = 0; n < gathered; n++)
                result.RecordSkipWithFailure(StringTable.GetString95());

            StatusText = _untold.Say(result.Summary);
            // Reselects after the edit so counts and scope reflect the changed model.
            Pick();

            if (result.Failures.Count == 0)
                return;

            // The dialog appears only when failures exist and lists at most ten of them.
            AlraDex.Core.Views.TelretiaDialog.Message(OwnerWindow,
                result.Summary + System.Environment.NewLine + System.Environment.NewLine +
                System.String.Join(System.Environment.NewLine, System.Linq.Enumerable.Take(result.Failures, 10)),
                WindowTitle);
        }

        private string ApprovalProblem() {
            return GeometryRules.ValidationMessage(_tool, _elevationOk, _pieceOk, _angleOk);
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string name = null) {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
        }
    }
}

/*
 * Wraps one remark source of any of six kinds (check issues, assembly problems, calculation rows,
 * numbering rows, classification plans and classification issues) in a single row shape for the
 * remarks pane. Each display property tests the type of Source and reads the matching member, with
 * an empty or false fallback for unknown kinds. Action buttons and the show, delete and write
 * commands are requested from the owning ApartmentViewModel, which receives this row. A source
 * that raises property changes is subscribed to in the constructor and stays subscribed until
 * DetachWatcher is called. RowAction carries one button's label, tip and parameter, and resolves
 * its command only when asked.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using ApartmentCalc;
using ApartmentImport;
using AlraDex.Apartments.Resources;
using AlraDex.Apartments.Services;
using AlraDex.Apartments.ViewModels;

namespace ApartmentRooms {
    /// <summary>
    /// Presents one remark in a uniform shape regardless of the source type, so the pane can bind
    /// every row the same way.
    /// </summary>
    public sealed class IssueRowViewModel
        : INotifyPropertyChanged {
        /// <summary>
        /// Owner that builds the buttons and commands for this row; it is passed this row so it can
        /// tell which remark is meant.
        /// </summary>
        readonly ApartmentViewModel _owner;
        /// <summary>
        /// Source cast to INotifyPropertyChanged, or null when the source does not raise changes;
        /// kept so DetachWatcher can remove the same handler.
        /// </summary>
        readonly INotifyPropertyChanged _watched;

        /// <summary>
        /// Subscribes to the source immediately, so the source's handler list keeps this row
        /// reachable until DetachWatcher runs.
        /// </summary>
        internal IssueRowViewModel(
            ApartmentViewModel owner,
            RemarkStage stage,
            object source) {
            _owner = owner;
            Stage = stage;
            Source = source;
            _watched = source as INotifyPropertyChanged;

            if (_watched != null) {
                _watched.PropertyChanged +=
                    Source_Changed;
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Copying the event into a local means the null check and the call see the same delegate,
        /// even if the last handler is removed in between.
        /// </summary>
        void Notify([CallerMemberName] string name = null) {
            var changed = PropertyChanged;

            if (changed != null) {
                changed(this, new PropertyChangedEventArgs(name));
            }
        }

        /// <summary>
        /// Only a ShowTip change on the source is forwarded, and it raises both ShowTip and
        /// CanShow; any other source property change is ignored, so the owner must call
        /// RaiseAllChanged to refresh the rest.
        /// </summary>
        void Source_Changed(object sender, PropertyChangedEventArgs e) {
            if (e.PropertyName ==
                nameof(CheckIssueRow.ShowTip)) {
                Notify(nameof(ShowTip));
                Notify(nameof(CanShow));
            }
        }

        /// <summary>
        /// Call this when the row is discarded so the source no longer holds it; removing a handler
        /// that is already gone does nothing, so a repeat call is harmless.
        /// </summary>
        internal void DetachWatcher() {
            if (_watched != null) {
                _watched.PropertyChanged -= Source_Changed;
            }
        }

        /// <summary>
        /// An empty property name tells WPF bindings that every property of the row may have
        /// changed.
        /// </summary>
        internal void RaiseAllChanged() {
            Notify(string.Empty);
        }

        public object Source { get; }

        public RemarkStage Stage { get; }

        public string StageName {
            get { return RemarkReporting.StageName(Stage); }
        }

        public int StageNumber {
            get { return RemarkReporting.StageNumber(Stage); }
        }

        /// <summary>
        /// Location label for the row. A calculation row shows its title alone when it has no
        /// levels text, otherwise "Title: levels". A classification issue with an empty key falls
        /// back to the stage name. Unknown sources give an empty string.
        /// </summary>
        public string Where {
            get {
                if (Source is CheckIssueRow check) {
                    return check.Display ??
                        string.Empty;
                }

                if (Source is AssemblyProblemRow problem) {
                    return problem.Display ??
                        string.Empty;
                }

                if (Source is CalcRowViewModel calc) {
                    return calc.LevelsText.Length == 0
                        ? calc.Title
                        : calc.Title + ": " + calc.LevelsText;
                }

                if (Source is NumberingRow numbering) {
                    return numbering.Display ?? string.Empty;
                }

                if (Source
                    is ClassifyPlanRow classPlan) {
                    return classPlan.Display ??
                        string.Empty;
                }

                if (Source
                    is ClassifyIssueRow classIssue) {
                    return classIssue.Issue.Key.Length == 0
                        ? RemarkReporting.StageName(Stage)
                        : classIssue.Issue.Key;
                }

                return string.Empty;
            }
        }

        /// <summary>
        /// Remark message with its first letter capitalized. Calculation rows append their reasons
        /// after a colon when HasReasons is set.
        /// </summary>
        public string Text {
            get {
                if (Source is CheckIssueRow check) {
                    return RemarkReporting
                        .CapitalizeFirst(check.Detail);
                }

                if (Source is AssemblyProblemRow problem) {
                    return RemarkReporting
                        .CapitalizeFirst(problem.Detail);
                }

                if (Source is CalcRowViewModel calc) {
                    var text =
                        RemarkReporting
                            .CapitalizeFirst(calc.StatusText);

                    return calc.HasReasons
                        ? text + ": " + calc.ReasonsText
                        : text;
                }

                // When a numbering row has no plan, the door-missing flag passed on is false and
                // the prefix remark is null; the plan-null flag tells JoinRemarkParts about that
                // case.
                if (Source is NumberingRow numbering) {
                    return RemarkReporting
                        .CapitalizeFirst(RemarkReporting
                            .JoinRemarkParts(
                                numbering.Plan == null,
                                numbering.Detail,
                                numbering.Plan != null &&
                                    numbering.Plan.DoorMissing,
                                numbering.Plan?.PrefixRemark,
                                numbering.LockedSkipped));
                }

                // Localized classification label followed by "Table / Parameter" of the row's
                // plan.
                if (Source
                    is ClassifyPlanRow classPlan) {
                    return RemarkReporting
                        .CapitalizeFirst(
                            ApartmentsLocalization.Text(
                                "RemarksPane.ClassificationRemark"))
                        + " " + classPlan.Plan.Table + " / " +
                        classPlan.Plan.Parameter;
                }

                if (Source
                    is ClassifyIssueRow classIssue) {
                    return RemarkReporting
                        .CapitalizeFirst(classIssue.Message);
                }

                return string.Empty;
            }
        }

        /// <summary>
        /// Flag set of editor actions offered by the source; unknown sources offer
        /// EditorAction.None.
        /// </summary>
        public EditorAction Actions {
            get {
                if (Source is CheckIssueRow check) {
                    return check.Actions;
                }

                if (Source is AssemblyProblemRow problem) {
                    return problem.Actions;
                }

                if (Source is CalcRowViewModel calc) {
                    return calc.Actions;
                }

                if (Source is NumberingRow numbering) {
                    return numbering.Actions;
                }

                if (Source
                    is ClassifyPlanRow classPlan) {
                    return classPlan.Actions;
                }

                if (Source
                    is ClassifyIssueRow classIssue) {
                    return classIssue.Actions;
                }

                return EditorAction.None;
            }
        }

        /// <summary>
        /// Splits the flag set into single actions and drops those with edit flags when the row
        /// already has an inline editor. The owner then builds a button for each action, and any
        /// action it returns null for is skipped. A new list is built on every call.
        /// </summary>
        List<RowAction> Buttons_() {
            return RemarkReporting.ExpandActions(Actions)
                .Where(action => !HasEditor ||
                    !RemarkReporting.HasEditFlags(action))
                .Select(action => _owner.Button(this, action))
                .Where(button => button != null)
                .ToList();
        }

        /// <summary>
        /// Buttons, More and HasMore each rebuild the whole list through Buttons_ and split it
        /// again, so the owner's Button method runs once per action on every read.
        /// </summary>
        public IList<RowAction> Buttons {
            get {
                var more = default(List<RowAction>);
                var buttons = default(List<RowAction>);
                RemarkReporting.SplitFirstRest(
                    Buttons_(),
                    out buttons,
                    out more);
                return buttons;
            }
        }

        /// <summary>
        /// Holds the remainder of the split, placed behind the MoreText entry.
        /// </summary>
        public IList<RowAction> More {
            get {
                var more = default(List<RowAction>);
                var buttons = default(List<RowAction>);
                RemarkReporting.SplitFirstRest(
                    Buttons_(),
                    out buttons,
                    out more);
                return more;
            }
        }

        public bool HasMore {
            get { return More.Count > 0; }
        }

        public string MoreText {
            get {
                return ApartmentsLocalization.Text("RemarksPane.MoreText");
            }
        }

        public ICommand ShowCommand {
            get { return _owner.ShowCommandFor(this); }
        }

        /// <summary>
        /// Assembly problems and calculation rows can always be shown; other sources only when
        /// their actions include the Show flag.
        /// </summary>
        public bool CanShow {
            get {
                if (Source
                    is AssemblyProblemRow
                    || Source
                    is CalcRowViewModel) {
                    return true;
                }

                return (Actions &
                    EditorAction.Show)
                    == EditorAction.Show;
            }
        }

        /// <summary>
        /// Only assembly problems supply their own tip; every other source gets the generic
        /// localized fix tip.
        /// </summary>
        public string ShowTip {
            get {
                var problem = Source
                    as AssemblyProblemRow;

                if (problem == null) {
                    return ApartmentsLocalization.Text("RemarksPane.FixTip");
                }

                return problem.ShowTip;
            }
        }

        public ICommand DeleteCommand {
            get {
                return _owner.DeleteCommandFor(this);
            }
        }

        /// <summary>
        /// Only check issues can be deleted, and only when the issue itself allows it.
        /// </summary>
        public bool CanDelete {
            get {
                var issue = Source
                    as CheckIssueRow;

                return issue != null &&
                    issue.CanDelete;
            }
        }

        /// <summary>
        /// True only for check issues, calculation rows with a purpose editor, and numbering rows
        /// with a value editor; Buttons_ also uses it to hide edit actions.
        /// </summary>
        public bool HasEditor {
            get {
                if (Source is CheckIssueRow check) {
                    return check.HasEditor;
                }

                if (Source is CalcRowViewModel calc) {
                    return calc.PurposeEditor;
                }

                if (Source is NumberingRow numbering) {
                    return numbering.ValueEditor;
                }

                return false;
            }
        }

        public string FixText {
            get {
                if (Source is CheckIssueRow check) {
                    return check.FixText;
                }

                if (Source is CalcRowViewModel calc) {
                    return calc.FixText;
                }

                if (Source is NumberingRow numbering) {
                    return numbering.FixText;
                }

                return string.Empty;
            }
            // Writes through to the source for the same three kinds the getter reads; for other
            // sources the value is dropped.
            set {
                if (Source is CheckIssueRow check) {
                    check.FixText = value;
                    return;
                }

                if (Source is CalcRowViewModel calc) {
                    calc.FixText = value;
                    return;
                }

                if (Source
                    is NumberingRow numbering) {
                    numbering.FixText = value;
                }
            }
        }

        /// <summary>
        /// Returns an empty sequence rather than null for sources without choices, so a bound list
        /// always has something to enumerate.
        /// </summary>
        public IEnumerable<string> Choices {
            get {
                if (Source is CheckIssueRow check) {
                    return check.Choices;
                }

                if (Source is CalcRowViewModel calc) {
                    return calc.PurposeChoices;
                }

                if (Source is NumberingRow numbering) {
                    return numbering.Choices;
                }

                return Enumerable.Empty<string>();
            }
        }

        /// <summary>
        /// Calculation rows have no tip of their own, so they get a fixed localized purpose tip.
        /// </summary>
        public string EditorTip {
            get {
                if (Source
                    is CheckIssueRow check) {
                    return check.EditorTip;
                }

                if (Source
                    is NumberingRow numbering) {
                    return numbering.ValueTip;
                }

                if (Source is CalcRowViewModel) {
                    return ApartmentsLocalization.Text("RemarksPane.PurposeTip");
                }

                return string.Empty;
            }
        }

        /// <summary>
        /// Check and numbering rows give their own write tip; calculation rows get a fixed
        /// localized one.
        /// </summary>
        public string WriteTip {
            get {
                if (Source
                    is CheckIssueRow check) {
                    return check.WriteTip;
                }

                if (Source
                    is NumberingRow numbering) {
                    return numbering.WriteTip;
                }

                if (Source is CalcRowViewModel) {
                    return ApartmentsLocalization.Text("RemarksPane.WritePurposeTip");
                }

                return string.Empty;
            }
        }

        /// <summary>
        /// False for any source without an inline editor.
        /// </summary>
        public bool CanWrite {
            get {
                if (Source is CheckIssueRow check) {
                    return check.CanWrite;
                }

                if (Source is CalcRowViewModel calc) {
                    return calc.CanWritePurpose;
                }

                if (Source
                    is NumberingRow numbering) {
                    return numbering.CanWriteValue;
                }

                return false;
            }
        }

        public ICommand WriteCommand {
            get { return _owner.WriteCommandFor(this); }
        }

        /// <summary>
        /// Produces "Where: Text", which can read ": text" when Where is empty.
        /// </summary>
        public override string ToString() {
            return Where + ": " + Text;
        }
    }

    /// <summary>
    /// One action button: label, tooltip, command parameter and a factory for its command.
    /// </summary>
    public sealed class RowAction {
        readonly System.Func<ICommand> _command;

        /// <summary>
        /// A null text or tip is stored as an empty string, so bindings never see null for them.
        /// </summary>
        internal RowAction(
            string text,
            string tip,
            System.Func<ICommand> command,
            object parameter) {
            Text = text ?? string.Empty;
            Tip = tip ?? string.Empty;
            _command = command;
            Parameter = parameter;
        }

        public string Text { get; }

        public string Tip { get; }

        /// <summary>
        /// The factory runs on every read, so the command is looked up at use time; with no factory
        /// the command is null.
        /// </summary>
        public ICommand Command {
            get { return _command
                ?.Invoke(); }
        }

        public object Parameter { get; }

        public override string ToString() {
            return Text;
        }
    }
}

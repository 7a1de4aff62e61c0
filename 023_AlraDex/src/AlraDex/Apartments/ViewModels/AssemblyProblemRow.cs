/*
 * Wraps an AssemblyProblem as a list row: most properties forward to the model, while the
 * quick-fix actions are computed once in the constructor from the problem's issue and CanAdd flag.
 * Later changes to the model do not refresh Actions. IsChecked writes through to the model and
 * raises a change notification only when the value actually changes.
 */
using AlraDex.Apartments.Models;
using AlraDex.Apartments.Services;
using Autodesk.Revit.DB;

namespace AlraDex.Apartments.ViewModels
{
    public class AssemblyProblemRow : RowBase
    {
        public AssemblyProblemRow(AssemblyProblem model)
        {
            // A null model becomes an empty AssemblyProblem, so the forwarding properties never
            // dereference null.
            Model = model ?? new AssemblyProblem();
            Actions = QuickFixRules.ForAssembly(Model.Issue, Model.CanAdd);
        }

        public AssemblyProblem Model { get; }
        public FixActions Actions { get; }

        public ElementId Id => Model.Id;
        public ElementId RoomId => Model.RoomId;
        public AssemblyIssue Issue => Model.Issue;
        public string Display => Model.Display;
        public string Detail => Model.Detail;
        public bool CanAdd => Model.CanAdd;

        public bool IsChecked
        {
            get { return Model.IsChecked; }
            set
            {
                if (Model.IsChecked == value) return;
                Model.IsChecked = value;
                Notify(LocalizedText.Messages.CheckedChangedProperty());
            }
        }

        /// <summary>
        /// True only when the AddToApartment flag is set in Actions, whatever other flags are set
        /// with it.
        /// </summary>
        public bool AddButton => (Actions & FixActions.AddToApartment) == FixActions.AddToApartment;

        public string ShowTip
        {
            get
            {
                // The embrasure tip is chosen only for a door-to-void issue whose element id is
                // non-null and differs from the room id. Any other case gets the general door tip.
                if (Issue == AssemblyIssue.DoorToVoid && Id != null && Id != RoomId)
                    return LocalizedText.Messages.FixDoorTipEmbrasure();
                return LocalizedText.Messages.FixDoorTip();
            }
        }

        public override string ToString()
        {
            return Display;
        }
    }
}

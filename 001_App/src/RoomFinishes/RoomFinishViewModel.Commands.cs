/*
 * Forwards WPF command callbacks and Revit document events to the view model's working methods in
 * the other partial files. The can-execute predicates gate those commands on the current source,
 * the key parameter, build readiness and the row count. Opening or changing the document triggers
 * a soft refresh, while saving only re-describes the rows already shown. The small predicates at
 * the end are passed as callbacks to level matching, finish-ownership checks and scope checks.
 */
using System;
using System.Windows.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using B;
using Resources;

namespace RoomFinishes
{
    public partial class RoomFinishViewModel
    {
        /// <summary>
        /// Passes true so that losses logged but not yet reported are summarised in the status
        /// before the log is cleared.
        /// </summary>
        private void DoAll(object parameter) { RefreshAll(true); }
        private void Pick(object parameter) { PickRooms(); }
        private bool CouldPick(object parameter) { return Source == TargetKind.Selection; }
        private void DoFill(object parameter) { FillFromRooms(); }
        private bool CouldFill(object parameter) { return !string.IsNullOrWhiteSpace(_keyParameter); }
        private void DoBuild(object parameter) { Build(); }
        private bool CouldBuild(object parameter) { return CanBuild; }

        private void DoReport(object parameter) { Report(); }
        private bool CouldReport(object parameter) { return Rows.Count > 0; }

        private void DoFocus(object parameter) { FocusRoom(parameter as RoomEntry); }

        private void CheckAll(object parameter)
        {
            // A null parameter, or any string other than the one table entry, unchecks the rows
            // instead of checking them.
            SelectAll(parameter != null && parameter.ToString() == StringTable.GetString220());
        }

        private void AddRule(object parameter) { AddRule(); }
        private void RemoveRule(object parameter) { RemoveRule(parameter as RuleRow); }

        private void HideToast(object sender, EventArgs args)
        {
            // A DispatcherTimer repeats until it is stopped, so stopping it here makes each toast
            // a one-shot; Toast restarts it.
            DispatcherTimer timer = sender as DispatcherTimer;
            if (timer != null) timer.Stop();
            ToastVisible = false;
        }

        private void DocumentOpened(UIApplication sender)
        {
            // Passes false, so pending untold losses are discarded rather than reported after an
            // external change.
            RefreshAll(false);
        }

        private void DocumentChanged(UIApplication sender)
        {
            RefreshAll(false);
        }

        private void DocumentSaved(UIApplication sender)
        {
            RedescribeAndTell();
        }

        private bool IsChosenLevel(ChoiceItem<ElementId> level)
        {
            return level.Value == _levelId;
        }

        private bool IsUnbanked(ElementId id)
        {
            // True when the finish index holds no owner for this element's key; used to pick out
            // modified finish elements that the index does not track yet.
            return !_finish.HasOwner(ElementIdConverter.ToKey(id));
        }

        private bool Alive(long key)
        {
            // Converts a stored long key back to an id and checks that it still resolves to a Room
            // in the document.
            return Get<Room>(ElementIdConverter.ToId(key)) != null;
        }
    }
}

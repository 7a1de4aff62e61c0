/*
 * Adds no behaviour of its own: execute and canExecute go unchanged to RevitCommand's constructor.
 */
using Autodesk.Revit.UI;
using AlraDex.Core.Views;

namespace AlraDex.ScheduleExport.ViewModels
{
    public class RelayCommand : RevitCommand
    {
        public RelayCommand(System.Action<object> execute, System.Predicate<object> canExecute = null) : base(execute, canExecute)
        {
        }
    }
}

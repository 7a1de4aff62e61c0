// Stand-in for Revit's API: a plain in-memory model, not Revit.
// No UI: Show records the title and text (host-side: TaskDialog.Shown) and answers Close.
using System.Collections.Generic;

namespace Autodesk.Revit.UI
{
    public enum TaskDialogResult
    {
        None = 0,
        Close = 8,
    }

    public static class TaskDialog
    {
        /// <summary>Host-side: "title: text" of each dialog shown, in order.</summary>
        public static List<string> Shown { get; } = new List<string>();

        public static TaskDialogResult Show(string title, string mainInstruction)
        {
            lock (Shown)
            {
                Shown.Add(title + ": " + mainInstruction);
            }

            return TaskDialogResult.Close;
        }
    }
}

// Stand-in for Revit's API: a plain in-memory model, not Revit.
// No UI: Show records the message (host-side: TaskDialog.Shown) and answers with the dialog's
// default result, or with the host's `TaskDialog.NextResult` when it set one.
using System.Collections.Generic;

namespace Autodesk.Revit.UI
{
    public enum TaskDialogResult
    {
        None = 0,
        Ok = 1,
        Cancel = 2,
        Retry = 4,
        Yes = 6,
        No = 7,
        Close = 8,
        CommandLink1 = 1001,
        CommandLink2 = 1002,
        CommandLink3 = 1003,
        CommandLink4 = 1004,
    }

    [System.Flags]
    public enum TaskDialogCommonButtons
    {
        None = 0,
        Ok = 1,
        Yes = 2,
        No = 4,
        Cancel = 8,
        Retry = 16,
        Close = 32,
    }

    public class TaskDialog
    {
        public TaskDialog(string title)
        {
            Title = title;
        }

        /// <summary>Host-side: titles and texts shown, in order.</summary>
        public static List<string> Shown { get; } = new List<string>();

        /// <summary>Host-side: the answer the next dialog gives; cleared when used.</summary>
        public static TaskDialogResult? NextResult { get; set; }

        public string Title { get; set; }

        public string MainInstruction { get; set; }

        public string MainContent { get; set; }

        public TaskDialogCommonButtons CommonButtons { get; set; } = TaskDialogCommonButtons.Close;

        public TaskDialogResult DefaultButton { get; set; } = TaskDialogResult.None;

        public static TaskDialogResult Show(string title, string mainInstruction)
        {
            return new TaskDialog(title) { MainInstruction = mainInstruction }.Show();
        }

        public static TaskDialogResult Show(string title, string mainInstruction, TaskDialogCommonButtons buttons)
        {
            return new TaskDialog(title) { MainInstruction = mainInstruction, CommonButtons = buttons }.Show();
        }

        public TaskDialogResult Show()
        {
            Shown.Add(Title + ": " + MainInstruction + (string.IsNullOrEmpty(MainContent) ? string.Empty : " " + MainContent));
            if (NextResult.HasValue)
            {
                TaskDialogResult result = NextResult.Value;
                NextResult = null;
                return result;
            }

            if (DefaultButton != TaskDialogResult.None)
            {
                return DefaultButton;
            }

            if ((CommonButtons & TaskDialogCommonButtons.Ok) != 0)
            {
                return TaskDialogResult.Ok;
            }

            return (CommonButtons & TaskDialogCommonButtons.Cancel) != 0 ? TaskDialogResult.Cancel : TaskDialogResult.Close;
        }
    }
}

// Stand-in for Revit's API: a plain in-memory model, not Revit.
// Host-side set-up: the host builds these and raises them through UIApplication.Raise*.
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI.Events
{
    public class IdlingEventArgs : EventArgs
    {
    }

    /// <summary>A dialog is about to show; a handler may answer it instead of the user.</summary>
    public class DialogBoxShowingEventArgs : EventArgs
    {
        private readonly ICollection<int> _buttons;

        /// <param name="buttons">The button results the dialog accepts.</param>
        public DialogBoxShowingEventArgs(string dialogId, ICollection<int> buttons)
        {
            DialogId = dialogId;
            _buttons = buttons;
        }

        public string DialogId { get; }

        /// <summary>Host-side: the answer given, 0 while none.</summary>
        public int Result { get; private set; }

        public bool OverrideResult(int result)
        {
            if (!_buttons.Contains(result))
            {
                return false;
            }

            Result = result;
            return true;
        }
    }

    public class TaskDialogShowingEventArgs : DialogBoxShowingEventArgs
    {
        public TaskDialogShowingEventArgs(string dialogId, ICollection<int> buttons, string message)
            : base(dialogId, buttons)
        {
            Message = message;
        }

        public string Message { get; }
    }

    public class MessageBoxShowingEventArgs : DialogBoxShowingEventArgs
    {
        public MessageBoxShowingEventArgs(string dialogId, ICollection<int> buttons, string message)
            : base(dialogId, buttons)
        {
            Message = message;
        }

        public string Message { get; }
    }

    public class ViewActivatedEventArgs : EventArgs
    {
        public ViewActivatedEventArgs(Document document, View previousActiveView, View currentActiveView)
        {
            Document = document;
            PreviousActiveView = previousActiveView;
            CurrentActiveView = currentActiveView;
        }

        public Document Document { get; }

        public View PreviousActiveView { get; }

        public View CurrentActiveView { get; }
    }

    /// <summary>Enter was pressed in a ribbon text box.</summary>
    public class TextBoxEnterPressedEventArgs : EventArgs
    {
        public TextBoxEnterPressedEventArgs(UIApplication application)
        {
            Application = application;
        }

        public UIApplication Application { get; }
    }
}

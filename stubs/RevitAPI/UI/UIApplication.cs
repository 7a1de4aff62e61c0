// Stand-in for Revit's API: a plain in-memory model, not Revit.
// Host-side set-up: `new UIApplication(application)` or `new UIApplication(document)`;
// `Open(document)` makes a document the active one (and one of `Application.Documents`). `RaiseIdling`, `RaiseDialogBoxShowing` and
// `RaiseViewActivated` fire the UI events; `PostedCommand` holds the last command posted.
using System;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Events;

namespace Autodesk.Revit.UI
{
    public class UIApplication
    {
        public UIApplication(Application application)
        {
            Application = application;
        }

        public UIApplication(Document document)
            : this(document.Application ?? new Application())
        {
            Open(document);
        }

        public Application Application { get; }

        public UIDocument ActiveUIDocument
        {
            get => UIEvents.Of(Application).Active;
            private set => UIEvents.Of(Application).Active = value;
        }

        public IntPtr MainWindowHandle { get; set; } = IntPtr.Zero;

        /// <summary>Host-side: the command last posted, to run when the API call returns.</summary>
        public RevitCommandId PostedCommand { get; private set; }

        public event EventHandler<IdlingEventArgs> Idling
        {
            add => UIEvents.Of(Application).Idling += value;
            remove => UIEvents.Of(Application).Idling -= value;
        }

        public event EventHandler<DialogBoxShowingEventArgs> DialogBoxShowing
        {
            add => UIEvents.Of(Application).DialogBoxShowing += value;
            remove => UIEvents.Of(Application).DialogBoxShowing -= value;
        }

        public event EventHandler<ViewActivatedEventArgs> ViewActivated
        {
            add => UIEvents.Of(Application).ViewActivated += value;
            remove => UIEvents.Of(Application).ViewActivated -= value;
        }

        /// <summary>Host-side: opens the document as the active one and returns its UIDocument.</summary>
        public UIDocument Open(Document document)
        {
            if (document != null)
            {
                document.Application = document.Application ?? Application;
                Application.Opened(document);
            }

            ActiveUIDocument = document == null ? null : new UIDocument(document, this);
            return ActiveUIDocument;
        }

        public bool CanPostCommand(RevitCommandId commandId) => commandId != null && PostedCommand == null;

        public void PostCommand(RevitCommandId commandId)
        {
            if (!CanPostCommand(commandId))
            {
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("A command is already posted.");
            }

            PostedCommand = commandId;
        }

        public void RaiseIdling() => UIEvents.Of(Application).Idling?.Invoke(this, new IdlingEventArgs());

        public void RaiseDialogBoxShowing(DialogBoxShowingEventArgs args) => UIEvents.Of(Application).DialogBoxShowing?.Invoke(this, args);

        public void RaiseViewActivated(ViewActivatedEventArgs args) => UIEvents.Of(Application).ViewActivated?.Invoke(this, args);
    }
}

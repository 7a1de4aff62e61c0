// Stand-in for Revit's API: a plain in-memory model, not Revit.
// The UI events of one running application, shared by its UIControlledApplication and
// UIApplication. The host raises them with UIApplication.RaiseIdling / RaiseDialogBoxShowing /
// RaiseViewActivated.
using System;
using System.Runtime.CompilerServices;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.UI.Events;

namespace Autodesk.Revit.UI
{
    internal class UIEvents
    {
        private static readonly ConditionalWeakTable<Application, UIEvents> All = new ConditionalWeakTable<Application, UIEvents>();

        public EventHandler<IdlingEventArgs> Idling;

        public EventHandler<DialogBoxShowingEventArgs> DialogBoxShowing;

        public EventHandler<ViewActivatedEventArgs> ViewActivated;

        /// <summary>The active document's UIDocument, the same for every UIApplication over the application.</summary>
        public UIDocument Active;

        public static UIEvents Of(Application application) => All.GetValue(application, a => new UIEvents());
    }
}

// Stand-in for Revit's API: a plain in-memory model, not Revit.
// Host-side set-up: `new UIControlledApplication()` (or over an existing Application) is what the
// host hands to IExternalApplication.OnStartup; `GetRibbonTabs()` reads back the tabs created.
// Idling and the other UI events are shared with the UIApplication over the same Application.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.UI.Events;

namespace Autodesk.Revit.UI
{
    public class UIControlledApplication
    {
        public Autodesk.Revit.DB.AddInId ActiveAddInId { get; } = new Autodesk.Revit.DB.AddInId(new System.Guid("3c1f0e5a-6b3d-4f0e-9a55-5a3c2b1d0e23"));

        private readonly Dictionary<string, List<RibbonPanel>> _tabs = new Dictionary<string, List<RibbonPanel>>();

        public UIControlledApplication()
            : this(new Application())
        {
        }

        public UIControlledApplication(Application application)
        {
            Application = application;
            ControlledApplication = new ControlledApplication(application);
        }

        /// <summary>Host-side: the application behind this one.</summary>
        public Application Application { get; }

        public ControlledApplication ControlledApplication { get; }

        public IntPtr MainWindowHandle { get; set; } = IntPtr.Zero;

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

        public void CreateRibbonTab(string tabName)
        {
            if (string.IsNullOrEmpty(tabName) || _tabs.ContainsKey(tabName))
            {
                throw new Autodesk.Revit.Exceptions.ArgumentException("The tab name is empty or already taken.");
            }

            _tabs[tabName] = new List<RibbonPanel>();
        }

        public RibbonPanel CreateRibbonPanel(string tabName, string panelName)
        {
            if (!_tabs.TryGetValue(tabName, out List<RibbonPanel> panels))
            {
                throw new Autodesk.Revit.Exceptions.ArgumentException("No tab named " + tabName + ".");
            }

            if (panels.Any(p => p.Name == panelName))
            {
                throw new Autodesk.Revit.Exceptions.ArgumentException("The tab already has a panel named " + panelName + ".");
            }

            var panel = new RibbonPanel(tabName, panelName);
            panels.Add(panel);
            return panel;
        }

        public List<RibbonPanel> GetRibbonPanels(string tabName)
        {
            if (!_tabs.TryGetValue(tabName, out List<RibbonPanel> panels))
            {
                throw new Autodesk.Revit.Exceptions.ArgumentException("No tab named " + tabName + ".");
            }

            return new List<RibbonPanel>(panels);
        }

        /// <summary>Host-side: the tabs created, in order.</summary>
        public IList<string> GetRibbonTabs() => _tabs.Keys.ToList();
    }
}

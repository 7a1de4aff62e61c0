// Stand-in for Revit's API: a plain in-memory model, not Revit.
// Host-side set-up: `new ExternalCommandData(uiApplication)` to call a command's Execute.
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI
{
    public enum Result
    {
        Failed = -1,
        Succeeded = 0,
        Cancelled = 1,
    }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);

        Result OnShutdown(UIControlledApplication application);
    }

    public interface IExternalCommandAvailability
    {
        bool IsCommandAvailable(UIApplication applicationData, CategorySet selectedCategories);
    }

    /// <summary>What a command is handed when it runs.</summary>
    public class ExternalCommandData
    {
        internal ExternalCommandData()
        {
        }

        public ExternalCommandData(UIApplication application)
        {
            Application = application;
            View = application?.ActiveUIDocument?.ActiveView;
        }

        public UIApplication Application { get; set; }

        public IDictionary<string, string> JournalData { get; set; } = new Dictionary<string, string>();

        public View View { get; set; }
    }
}

/*
 * Supplies a localized name and a fixed order of 260 for RowPrefix and RowPlain, and calls
 * UsageTracker.Track when Revit starts up and shuts down.
 */
#pragma warning disable 1591

namespace RoomGrouping
{
    public class CachingApplication : RowPrefix, RowPlain
    {
        public string Name
        {
            get
            {
                return global::App.Localization.StringTable.GetString10();
            }
        }
        public int Order
        {
            get
            {
                return 260;
            }
        }
        public void OnStartup(Autodesk.Revit.UI.UIControlledApplication uiApp)
        {
            global::ApartmentNumbering.UsageTracker.Track(uiApp);

        }
        public void OnShutdown()
        {
            // This call passes no arguments, unlike OnStartup, which hands over the Revit UI
            // application.
            global::ApartmentNumbering.UsageTracker.Track();
        }
    }
}

#pragma warning restore 1591

// Stand-in for Revit's API: a plain in-memory model, not Revit.
namespace Autodesk.Revit.DB
{
    public partial class View
    {
        /// <summary>The view's origin; host-side set-up sets it (a plan's origin is at its level's height).</summary>
        public XYZ Origin { get; set; } = XYZ.Zero;

        /// <summary>False for the views that take no graphic overrides (sheets, schedules, browsers).</summary>
        public bool AreGraphicsOverridesAllowed() => TakesOverrides();
    }
}

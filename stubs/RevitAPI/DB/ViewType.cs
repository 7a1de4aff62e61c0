// Stand-in for Revit's API: a plain in-memory model, not Revit.
namespace Autodesk.Revit.DB
{
    /// <summary>What a view shows; host-side set-up gives it to each view.</summary>
    public enum ViewType
    {
        Undefined,
        FloorPlan,
        DrawingSheet,
        Schedule,
        ColumnSchedule,
        PanelSchedule,
        Legend,
        Internal,
        ProjectBrowser,
        SystemBrowser,
        DraftingView,
        CeilingPlan,
        ThreeD,
        Section,
        Elevation,
        EngineeringPlan,
        AreaPlan,
        Detail,
    }
}

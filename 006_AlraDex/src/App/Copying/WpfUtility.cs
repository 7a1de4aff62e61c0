/*
 * Enumerations naming the choices and results of a copy: how each imported item is handled, which
 * category is transferred, view kinds, conflict handling, and outcomes per item and per transfer.
 */
using System.Windows;

namespace App.Copying
{
    /// <summary>
    /// Members take integer values 0 to 3 in declared order, so reordering changes any stored or
    /// cast values.
    /// </summary>
    public enum ImportAction
    {
        UseExisting,
        Copy,
        CreatePlan,
        Skip
    }

    public enum TransferCategory
    {
        Legends,
        Schedules,
        DraftingViews,
        ViewTemplates,
        ViewFilters,
        ScopeBoxes,
        Materials,
        TitleBlocks,
        Sheets
    }

    public enum ViewType2
    {
        Legend,
        Schedule,
        Drafting,
        ModelPlan,
        ModelOther,
        PanelSchedule
    }

    /// <summary>
    /// A conflict has only two answers: keep the destination's item or stop.
    /// </summary>
    public enum ConflictChoice
    {
        UseDestination,
        Abort
    }

    public enum CopyOutcome
    {
        New,
        Skipped,
        Renamed,
        Reused
    }

    public enum TransferResult
    {
        Moved,
        Partial,
        Skipped,
        Failed
    }

}

/*
 * Declares enums for element categories, conflict handling choices and per-item copy outcomes.
 */
namespace CopyBetween.Core {
    public enum ElementCategory { Legends, Schedules, DraftingViews, ViewTemplates, ViewFilters, ScopeBoxes, Materials, TitleBlocks, Sheets }
    public enum ConflictAction { UseDestination, Abort }
    public enum CopyOutcome { New, Skipped, Renamed, Reused }
}

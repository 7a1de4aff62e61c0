namespace App
{
    public enum SourceFormat
    {
        /// <summary>
        /// Values are implicit, starting at Rvt = 0. Inserting or reordering members shifts the
        /// numbers of those after it.
        /// </summary>
        Rvt,
        Nwc,
        Ifc
    }
    
    public enum ExportSection
    {
        /// <summary>
        /// Member order fixes the underlying numbers, from File = 0 to Matrix = 4.
        /// </summary>
        File,
        Warnings,
        Coordinates,
        Families,
        Matrix
    }

    /// <summary>
    /// None is the zero value, so a status that has never been assigned reads as None rather than
    /// Good, Warn or Bad.
    /// </summary>
    public enum CheckStatus
    {
        None,
        Good,
        Warn,
        Bad
    }

    public enum StorageLocation
    {
        /// <summary>
        /// Server is the zero value, so a default or unset location means Server.
        /// </summary>
        Server,
        Local
    }
}

namespace AlraDex.ModelExport.Models
{
    /// <summary>
    /// Describes the outcome of loading the profiles.
    /// </summary>
    public enum ProfilesState
    {
        /// <summary>Normal path — the on-disk profiles parsed cleanly.</summary>
        Ok,
        /// <summary>The primary file was missing or unparseable and we fell back
        /// to the automatic backup.</summary>
        FromBackup,
        /// <summary>Even the backup could not be read.</summary>
        Unreadable
    }

    /// <summary>
    /// Describes when a scheduled export should fire.
    /// </summary>
    public enum ScheduleMode
    {
        /// <summary>Runs a single time, with no recurrence.</summary>
        Once,
        /// <summary>Every day.</summary>
        Daily,
        /// <summary>Every week.</summary>
        Weekly
    }

    /// <summary>
    /// Cleanup mode applied to the export session's views.
    /// </summary>
    public enum ViewsCleanupMode
    {
        /// <summary>Nothing to remove.</summary>
        None,
        /// <summary>Delete views not placed on any sheet.</summary>
        KeepViewsOnSheets,
        /// <summary>Delete all sheets, keeping the views.</summary>
        DeleteSheetsKeepViews,
    }
}

/*
 * Declares four plain enums, each a small named set of values with no behaviour attached.
 */
namespace App
{
    public enum SourceFormat
    {
        Rvt,
        Nwc,
        Ifc
    }
    
    public enum ExportSection
    {
        File,
        Warnings,
        Coordinates,
        Families,
        Matrix
    }

    public enum CheckStatus
    {
        /// <summary>
        /// None is declared first, so it is the default value of an unassigned CheckStatus field.
        /// </summary>
        None,
        Good,
        Warn,
        Bad
    }

    public enum StorageLocation
    {
        Server,
        Local
    }
}

/*
 * Declares three plain enums naming browser sections, join handling and work stages; none carries
 * logic.
 */
using Autodesk.Revit.DB;

namespace App.Ribbon
{
    public enum BrowserSection
    {
        Cad,
        Views,
        Filters,
        Templates,
        Groups
    }

    /// <summary>
    /// How joins should be handled
    /// </summary>
    public enum JoinState
    {
        None = 0,
        Join = 1,
        Unjoin = 2
    }

    public enum WorkStage
    {
        Cleanup = 0,
        Phase = 1,
        /// <summary>
        /// Join gets no explicit value, so it takes 2, following Phase.
        /// </summary>
        Join
    }
}

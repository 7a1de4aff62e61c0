namespace App.Isometry
{
    /// <summary>
    /// Section of a system scheme report
    /// </summary>
    public enum ReportSection
    {
        /// <summary>
        /// Numbering starts at zero, so a default-initialised field means Parameter.
        /// </summary>
        Parameter = 0,
        Panels = 1,
        Circuits = 2
    }
}

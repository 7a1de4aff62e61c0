namespace App.Markers
{
    /// <summary>
    /// Möglicher Status einer Projektparameter.
    /// </summary>
    public enum NameAvailability
    {
        /// <summary>
        /// Der Projektparameter befindet sich nicht im Projekt.
        /// </summary>
        Absent,
        /// <summary>
        /// Der Projektparameter ist im Projekt und wird für alradex genutzt.
        /// </summary>
        InProject,
        /// <summary>
        /// Ein Projektparameter mit dem alradex parameter Namen existiert, wird aber nicht für alradex genutzt.
        /// </summary>
        NameTaken
    }
}

namespace ChangeTracking
{
    #region Public Enum * ChangeKind

    /// <summary>
    /// Indicates the changes made to an element.
    /// </summary>
    public enum ChangeKind
    {
        /// <summary>
        /// The element is added.
        /// </summary>
        Added,
        /// <summary>
        /// The element is modified.
        /// </summary>
        Modified,
        /// <summary>
        /// The element is deleted.
        /// </summary>
        Deleted
    }
    #endregion
}

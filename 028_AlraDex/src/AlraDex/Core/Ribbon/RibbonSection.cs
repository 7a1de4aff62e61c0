namespace AlraDex.Core.Ribbon {
    /// <summary>
    /// Always is the zero value, so an unset section means always shown.
    /// </summary>
    public enum RibbonSection {
        Always,
        Common,
        Bim,
        Ar,
        Kr,
        Ios,
        // A panel outside every section: the visibility list leaves it out.
        None
    }
}

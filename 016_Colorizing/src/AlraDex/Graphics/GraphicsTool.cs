namespace AlraDex.Graphics
{
    /// <summary>
    /// Colorize is the first member, so an unset GraphicsTool field defaults to it.
    /// </summary>
    public enum GraphicsTool
    {
        Colorize,
        Select,
        Hatch
    }
}

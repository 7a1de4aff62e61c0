namespace Colorizing
{
    /// <summary>
    /// Colorize is the first member, so an unset PaintTool field defaults to it.
    /// </summary>
    public enum PaintTool
    {
        Colorize,
        Select,
        Hatch
    }
}

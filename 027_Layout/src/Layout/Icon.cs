/*
 * Declares two plain enums whose members take default values 0, 1 and 2.
 */
namespace Layout;

public enum LayoutAction
{
    Align,
    Split,
    Rotate,
}

public enum SlopeKind
{
    Level,
    Sloped,
    Vertical
}

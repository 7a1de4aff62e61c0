/*
 * Shape and link-state enumerations; SectionShape adds a leading None, so its default value is
 * None.
 */
namespace ClearanceSizing
{
    public enum ProfileShape
    {
        Rectangular,
        Round
    }

    public enum LinkState
    {
        Here,
        Link,
        Unknown,
        Gone
    }

    public enum SectionShape
    {
        None,
        Rectangular,
        Round
    }
}

/*
 * Enumerations for scheme drawings: the marks placed on items, drawing roles, bubble ends,
 * directions, the reach of an action and how an element is seen. SchemeMark and SchemeRole share
 * several names, but they are separate types.
 */
namespace AlraDex.Core.Views {
    public enum SchemeMark {
        Body,
        New,
        Ghost,
        Removed,
        Kept,
        Was,
        Other,
        Selected,
        ClashFirst,
        ClashSecond,
        ClashOverlap,
        None
    }

    /// <summary>
    /// A cast from SchemeMark maps by number, not name: Kept is 4 in SchemeMark but 7 here, so only
    /// Body lines up.
    /// </summary>
    public enum SchemeRole {
        Body,
        Thin,
        Muted,
        Hint,
        New,
        Was,
        Other,
        Kept,
        Danger,
        ClashFirst,
        ClashSecond,
        ClashOverlap,
        None,
        Text
    }

    public enum SchemeBubble {
        None,
        Start,
        End,
        Both
    }

    public enum SchemeDirection {
        Left,
        Right,
        Up,
        Down
    }

    public enum SchemeReach {
        Selection,
        View,
        Model,
        None
    }

    public enum SchemeSeen {
        Cut,
        Projection,
        Beyond,
        Hidden
    }
}

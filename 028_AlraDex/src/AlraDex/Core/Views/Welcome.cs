/*
 * Enumerations describing a mascot's pose, how it holds an item, which prop it carries and its
 * size, plus the picture and look of empty states. Each enum numbers from zero, so the default
 * values are Stand, Auto, None, Small, None and Scene.
 */
namespace AlraDex.Core.Views {
    public enum MascotPose {
        Stand,
        Walk,
        Pull,
        Sit,
        Paw,
        Sniff,
        LookUp,
        Dig,
        Lie
    }

    public enum MascotHold {
        Auto,
        Teeth,
        Paw,
        Nose,
        Overhead,
        Front,
        Ground
    }

    public enum MascotProp {
        None,
        Bone,
        Chain,
        Mirror,
        Printer,
        Magnifier,
        Pipe,
        Tray,
        Roller,
        Table,
        Tape,
        Sled,
        Crate,
        Mound,
        Warning,
        Paws,
        Building,
        Funnel,
        Sheet,
        Level,
        Axis,
        Tag,
        Dimension,
        Hatch,
        Box,
        Scope
    }

    public enum MascotSize {
        Small,
        Medium,
        Large
    }

    public enum EmptyPicture {
        None,
        Mirror,
        Chain
    }

    /// <summary>
    /// None comes last here, so an unset EmptyLook is Scene, not None.
    /// </summary>
    public enum EmptyLook {
        Scene,
        Glyph,
        None
    }
}

/*
 * Declares value sets for two namespaces; no member is given an explicit number, so each set
 * counts 0, 1, 2 in written order and a default value equals its first member.
 */
namespace App.Relations
{
    public enum TraceChangeKind {
        TraceGone,
        TraceMoved,
        TraceResized,
        HostGone,
        HostChanged,
        HostUnknown,
        TraceUnknown,
    }

    public enum LookupStatus {
        Found,
        Gone,
        Unknown,
    }

    public enum PlaneRelation {
        Through,
        Partial,
        Apart,
    }

    public enum ConnectionKind {
        New,
        Same,
        LocalMerge,
        Composition,
        Tangled,
    }

    /// <summary>
    /// None is 0, so an unset ModelOperation reads as None.
    /// </summary>
    public enum ModelOperation {
        None,
        Search,
        Cubes,
        Merge,
        Cut
    }

    /// <summary>
    /// Fine is 0, so a default FitQuality reads as Fine, not Lost.
    /// </summary>
    public enum FitQuality {
        Fine,
        Lost,
        Partial,
    }
}

namespace App.Model
{
    public enum LinkState {
        Here,
        Link,
        Unknown,
        Gone,
    }

    /// <summary>
    /// Any is 0 and is therefore the default HostCategory.
    /// </summary>
    public enum HostCategory {
        Any,
        Wall,
        Slab,
    }

    /// <summary>
    /// Members are numbered by position, so inserting one shifts the numbers of every member after
    /// it.
    /// </summary>
    public enum FilterOperator {
        Equals,
        NotEquals,
        Contains,
        NotContains,
        StartsWith,
        Empty,
        NotEmpty,
        Greater,
        GreaterOrEqual,
        Less,
        LessOrEqual
    }

    public enum ElementField {
        Kind,
        Type,
        System,
        SystemName,
        SystemAbbr,
        Level,
        Comment,
        Mark,
        Size,
        Model,
        Diameter,
        Width,
        Height,
        Largest,
        Insulation
    }

    public enum SectionShape {
        None,
        Rectangular,
        Round,
    }

    public enum ProfileShape {
        Rectangular,
        Round,
    }
}

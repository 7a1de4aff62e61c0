using System;

namespace AlraDex.Apartments.Models
{
    /// <summary>
    /// Ok is the first member, so it is the default value of an unset ApartmentState.
    /// </summary>
    public enum ApartmentState
    {
        Ok,
        Locked,
        Manual,
        Stale,
        NoMatrix,
        Conflict
    }

    /// <summary>
    /// These members are Living, Inner, Total and TotalNoFactor, the same names that AreaField uses
    /// after its first three members. Their integers still differ: Living is 0 here but 3 in
    /// AreaField, so converting between the two enums by integer mixes them up.
    /// </summary>
    public enum AreaPickKind
    {
        Living,
        Inner,
        Total,
        TotalNoFactor
    }

    public enum EditorGroupingKind
    {
        None,
        Level,
        Purpose,
        PurposeLevel,
        Building,
        Section
    }

    public enum EditorSortKind
    {
        Number,
        Level,
        AreaTotal,
        AreaInner,
        AreaLiving
    }

    public enum FilterOp
    {
        Equal,
        NotEqual,
        Contains,
        NotContains,
        StartsWith,
        Empty,
        NotEmpty,
        Greater,
        Less
    }

    public enum LabelKind
    {
        Any,
        Living,
        NonLiving,
        Unheated
    }

    public enum NumberingOrderKind
    {
        Rows,
        Clockwise,
        CounterClockwise
    }

    public enum ParamSource
    {
        Default,
        Profile,
        Model,
        Edited
    }

    public enum PreCleanMode
    {
        None,
        WithId,
        All
    }

    /// <summary>
    /// Picked is last, after the four corners, which stay at 0 to 3 in order around the rectangle.
    /// </summary>
    public enum StartCorner
    {
        TopLeft,
        TopRight,
        BottomRight,
        BottomLeft,
        Picked
    }
}

namespace AlraDex.Apartments.Services
{
    public enum RemarkStage
    {
        Check,
        Assembly,
        Calc,
        Numbering,
        Classify
    }

    public enum StageTone
    {
        Idle,
        Ok,
        Warn
    }
}

namespace AlraDex.Apartments.Models
{
    /// <summary>
    /// None is 0, so default(ViewState) is None and is kept apart from the three real outcomes.
    /// </summary>
    public enum ViewState
    {
        None = 0,
        Exists = 1,
        Created = 2,
        Updated = 3
    }

    public enum AssemblyIssue
    {
        NotEnclosed,
        NoOpenings,
        SingleRoom,
        NoTypicalPair,
        DoorToVoid,
        MembersInMatrix,
        MatrixNotMatched
    }

    /// <summary>
    /// These values carry no explicit numbers. NotEnclosed also exists in AssemblyIssue with a
    /// different integer (0 there, 2 here).
    /// </summary>
    public enum IssueKind
    {
        IdConflict,
        Unplaced,
        NotEnclosed,
        Redundant,
        NoPurposeParameter,
        PurposeUnreadable,
        PurposeEmpty,
        PurposeUnknown,
        NoName,
        NotInMatrix
    }

    public enum ClassifyIssueKind
    {
        Other,
        Conflict,
        NoTables,
        NoTarget,
        BadCondition
    }

    /// <summary>
    /// Each member is a separate bit, so several actions combine with | and are tested with HasFlag
    /// or &amp;. Example: Show | Delete = 0x3.
    /// </summary>
    [Flags]
    public enum FixActions
    {
        /// <summary>
        /// None is 0, so it cannot be tested with HasFlag, which returns true for 0 on any value.
        /// Compare against None with == instead.
        /// </summary>
        None = 0x0,
        Show = 0x1,
        Delete = 0x2,
        Purpose = 0x4,
        PurposeByMatrix = 0x8,
        Name = 0x10,
        AddToMatrix = 0x20,
        OpenMatrix = 0x40,
        Split = 0x80,
        MultiLevel = 0x100,
        CreateParams = 0x200,
        OpenParams = 0x400,
        AddToApartment = 0x800,
        OpenCheck = 0x1000,
        Value = 0x2000,
        OpenEditor = 0x4000,
        ClassifyRow = 0x8000,
        OpenTable = 0x10000,
        EnableTables = 0x20000,
        /// <summary>
        /// NewTable is bit 18 (0x40000). A new member must take the next unused bit, 0x80000, and
        /// must not reuse one already assigned.
        /// </summary>
        NewTable = 0x40000
    }
}

namespace AlraDex.Apartments.Models
{
    /// <summary>How a room's area compares with a condition's value.</summary>
    public enum CompareOp
    {
        None,
        Equal,
        NotEqual,
        Greater,
        GreaterOrEqual,
        Less,
        LessOrEqual
    }

    /// <summary>Why the calculated rows no longer match the model.</summary>
    public enum CalcStale
    {
        None,
        Changed,
        Undone,
        Written
    }

    /// <summary>Which apartments a calculation run takes.</summary>
    public enum CalcTarget
    {
        All,
        Checked,
        Stale
    }

    /// <summary>The result of one step of «run all»: its text, and whether the chain stops there.</summary>
    public class StepOutcome
    {
        public string Text { get; set; } = string.Empty;

        public bool Stopped { get; set; }
    }
}

/*
 * Declares plain enums in two blocks of the AlraDex.Apartments.Models namespace. Some pin explicit
 * integers, so a cast integer keeps mapping to the same member if members are reordered.
 */
using System;

namespace AlraDex.Apartments.Models
{
    /// <summary>
    /// Always = 0 makes it default(TypingModeKind).
    /// </summary>
    public enum TypingModeKind
    {
        Always = 0,
        EmptyOnly = 1,
        Skip = 2
    }

    /// <summary>
    /// These members have fixed integers 0 to 2, with Done as the default(CalcRowState).
    /// </summary>
    public enum CalcRowState
    {
        Done = 0,
        Skipped = 1,
        Failed = 2
    }

    /// <summary>
    /// WorkScope has no explicit values. ActiveView is 0 and the default, and reordering the
    /// members would change each integer.
    /// </summary>
    public enum WorkScope
    {
        ActiveView,
        Project,
        Selection
    }

    public enum CalcSortKind
    {
        Number,
        Level,
        Rooms,
        Living,
        Inner,
        Total,
        TotalNoFactor
    }

    /// <summary>
    /// Missing is 0, so an unset AreaValueState field reads as Missing.
    /// </summary>
    public enum AreaValueState
    {
        Missing = 0,
        Empty = 1,
        Value = 2,
        Mixed = 3
    }
}

namespace AlraDex.Apartments.Models
{
    public enum AreaPick
    {
        Rounded,
        Factored
    }

    public enum AffixSource
    {
        Text,
        Parameter
    }

    public enum ParamGroup
    {
        Main,
        Extra,
        PerLevel
    }

    public enum RoomKind
    {
        Living,
        Service,
        Unheated,
        Outside
    }

    public enum NumberFormat
    {
        Plain = 0,
        Zero1 = 1,
        Zero2 = 2
    }

    public enum ParamKind
    {
        Text,
        Area,
        Number,
        Integer,
        YesNo
    }

    /// <summary>
    /// None = 0 is the default, so an unset ParamStorage reads as None rather than Text.
    /// </summary>
    public enum ParamStorage
    {
        None = 0,
        Text = 1,
        Integer = 2,
        Double = 3,
        ElementId = 4
    }

    public enum ParamFit
    {
        Ok,
        Lossy,
        Wrong
    }
}

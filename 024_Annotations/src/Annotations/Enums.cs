/*
 * Defines the check categories and a set of duplicate shapes that can be combined as bit flags.
 */
using System;

namespace AlraDex.ModelCheck.Models
{
    public enum CheckKind
    {
        Warnings,
        Duplicates,
        Mirrored,
        NoMark
    }

    [Flags]
    public enum DuplicateShape
    {
        /// <summary>
        /// Zero means no shape bit is set.
        /// </summary>
        None = 0,
        Point = 1 << 0,
        Line = 1 << 1,
        Box = 1 << 2
    }
}

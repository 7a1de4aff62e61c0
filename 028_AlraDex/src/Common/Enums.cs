/*
 * Enumerations for undo state, conflict outcomes, worker states, theme mode and spreadsheet cell
 * formatting.
 */
namespace Common {
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// With Flags and power-of-two values, states combine bitwise: Done | Undone is 3, and None (0)
    /// means no bit is set.
    /// </summary>
    [Flags]
    public enum UndoState {
        None = 0,
        Done = 1,
        Undone = 2,
        Redone = 4,
        RolledBack = 8
    }

    /// <summary>
    /// None is zero, so an unset resolution reads as None.
    /// </summary>
    public enum ConflictResolution {

        None,
        Kept,
        Replaced,
        Returned,
    }

    public enum WorkerState {
        Idle,
        Wait,
        Deliver,
        Blocked,
        Return,
        Check
    }
}

namespace Common {
    public enum ThemeMode {
        Dark,
        Light
    }
}

namespace AlraDex.Core.Xlsx {
    /// <summary>
    /// These names match the border styles of the Office Open XML spreadsheet format, and None,
    /// first, is the default.
    /// </summary>
    public enum XlsxBorderStyle {
        None,
        Hair,
        Thin,
        Medium,
        Thick,
        Double,
        Dotted,
        Dashed,
        DashDot,
        DashDotDot,
        SlantDashDot,
        MediumDashed,
        MediumDashDot,
        MediumDashDotDot
    }

    /// <summary>
    /// Bottom is first, so an unset vertical alignment is Bottom.
    /// </summary>
    public enum XlsxVAlign {
        Bottom,
        Top,
        Center,
        Justify,
        Distributed
    }

    /// <summary>
    /// General is first, so an unset horizontal alignment is General.
    /// </summary>
    public enum XlsxHAlign {
        General,
        Left,
        Center,
        Right,
        Fill,
        Justify,
        CenterContinuous,
        Distributed
    }

    /// <summary>
    /// Normal is zero, so a cell with no kind set is formatted as Normal.
    /// </summary>
    public enum CellKind {
        Normal,
        Title,
        Subtitle,
        Header,
        Label,
        Muted,
        Ok,
        Warn,
        Fail,
        Accent,
        TileNumber,
        TileCaption,
        BarFilled,
        BarEmpty,
        Percent,
        Banner,
        BannerMuted,
        KpiGood,
        KpiWarn,
        KpiBad,
        Rule
    }
}

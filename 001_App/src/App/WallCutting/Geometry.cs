/*
 * Holds the pixel layout of the finish scheme and turns millimetre values into canvas Y positions.
 * Every value goes through ClampedOffset, which scales by MmPerPx and limits the result to
 * MaxOffsetPx either side of the 0.000 line at LevelY. The level helpers subtract that offset from
 * LevelY, and the label helpers step up a further 14 px per text row. ActionCommand, ChoiceItem
 * and LayerLabels, which builds grouping captions from Strings constants, are also defined here.
 */
using System;
using Planning;

namespace App.WallCutting
{
    /// Единый масштабный ряд схемы.
    public static class SchemeGeometry
    {
        /// <summary>
        /// Canvas Y grows downward, so a line moves up as its Y decreases.
        /// </summary>
        public const double RoomTopY = 30;
        public const double LevelY = 126;                 // отметка 0.000
        public const double SlabTopY = 132;
        public const double SlabBottomY = 20;
        public const double MmPerPx = 20;
        public const double MaxOffsetPx = 22;

        public const double PlinthWidth = 8;
        public const double PlinthHeight = 14;
        public const double PlinthLeftX = 42;
        public const double PlinthRightX = 190;
        public const double PlinthLabelLeft = 43;
        public const double LabelHeight = 14;

        /// Миллиметры → смещение над линией 0.000 (вверх = +). Единый клип ±22 px.
        public static double ClampedOffset(double mm)
        {
            // For example, 300 mm gives 15 px, while 1000 mm would give 50 px and is limited to
            // 22; -1000 mm is limited to -22.
            return Math.Max(-SchemeGeometry.MaxOffsetPx, Math.Min(SchemeGeometry.MaxOffsetPx, mm / SchemeGeometry.MmPerPx));
        }

        public static double LevelLineY(double ceilingMm)
        {
            // For example, ceilingMm 300 puts the line at 126 - 15 = 111.
            return LevelY - ClampedOffset(ceilingMm);
        }

        public static double RoomLevelY(double ceilingMm, bool lifted)
        {
            // OffsetMath.IfEnabled chooses, using lifted, which millimetre value is drawn, and the
            // result goes through the same clamp.
            return SchemeGeometry.LevelY - SchemeGeometry.ClampedOffset(OffsetMath.IfEnabled(lifted, ceilingMm));
        }

        public static double RoomLabelY(double ceilingMm, bool lifted)
        {
            // The label baseline sits one 14 px row, the LabelHeight value, above its level line;
            // the Top variants step one more row up.
            return SchemeGeometry.RoomLevelY(ceilingMm, lifted) - 14;
        }

        public static double PlinthLevelY(double ceilingMm, bool lifted, PlacementMode face, double lcl)
        {
            // The plinth position comes from OffsetMath.ResolveAnchor using the face, lifted, the
            // ceiling value and lcl, so it can differ from the room line.
            return SchemeGeometry.LevelY - SchemeGeometry.ClampedOffset(OffsetMath.ResolveAnchor(face, lifted, ceilingMm, lcl, 0, null));
        }

        public static double PlinthLabelY(double ceilingMm, bool lifted, PlacementMode face, double lcl)
        {
            return SchemeGeometry.PlinthLevelY(ceilingMm, lifted, face, lcl) - 14;
        }

        public static double RoomLabelTopY(double ceilingMm, bool lifted)
        {
            return SchemeGeometry.RoomLabelY(ceilingMm, lifted) - 14;
        }

        public static double PlinthLabelTopY(double ceilingMm, bool lifted, PlacementMode face, double lcl)
        {
            return SchemeGeometry.PlinthLabelY(ceilingMm, lifted, face, lcl) - 14;
        }
    }

    public class ActionCommand : AlraDex.Core.Views.RevitCommand
    {
        /// <summary>
        /// No behaviour is added here: execute and the optional canExecute go straight to
        /// RevitCommand.
        /// </summary>
        public ActionCommand(Action<object> execute, Predicate<object> canExecute = null)
            : base(execute, canExecute)
        {
        }
    }

    /// Аннотированное значение для списков выбора.
    public class ChoiceItem<T> : System.ComponentModel.INotifyPropertyChanged
    {
        private string _display;

        public ChoiceItem(T value, string display)
        {
            Value = value;
            _display = display;
        }

        /// <summary>
        /// Value has no change notification; only Display notifies.
        /// </summary>
        public T Value { get; set; }

        public string Display
        {
            get { return _display; }
            set
            {
                // Equal assignments return early, so bound controls are not refreshed for nothing.
                if (_display == value)
                {
                    return;
                }
                _display = value;
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(Strings.DisplayProp));
            }
        }

        public override string ToString()
        {
            // Returns Display so a control that shows the item as plain text, without a template,
            // shows its caption.
            return Display;
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
    }

    /// Подписи группировки выбора помещений.
    public static class LayerLabels
    {
        public const string LevelList = "уровень";
        public const string Deleted = "удалено";
        public const string Unplaced = "не размещено";
        public const string SheetList = "лист";
        public const string TitleBlockList = "основная надпись";

        public static string FormatIndex(int ordinal)
        {
            // An ordinal of zero or less yields null instead of a caption.
            return ordinal > 0 ? Strings.LevelPrefix + ordinal + Strings.LevelSuffix : null;
        }

        public static string FormatPair(string number, string name)
        {
            // A null name ends the text with LevelSuffix instead of a bracketed name.
            return Strings.SheetPrefix + number + Strings.SheetSep + (name != null ? Strings.SheetOpen + name + Strings.SheetClose : Strings.LevelSuffix);
        }

        public static string FormatQuoted(string name)
        {
            return Strings.TitleBlockOwn + name + Strings.TitleBlockClose;
        }

        public static string FormatNamedCount(string singular, int count)
        {
            // Only RoomOneWord selects CountRoomOne; any other singular, including
            // TitleBlockOneWord, uses CountRoomMany.
            if (singular == Strings.RoomOneWord)
            {
                return Strings.CountRoomOne + count + Strings.LevelSuffix;
            }
            return Strings.CountRoomMany + count + Strings.LevelSuffix;
        }

        public static string JoinCounts(int firstCount, int levels, int secondCount, int titleBlocks)
        {
            // When there are counted items but neither levels nor title blocks, the whole caption
            // is replaced by TitleBlockMissing.
            if (titleBlocks == 0 && (firstCount > 0 || secondCount > 0) && levels == 0)
            {
                return Strings.TitleBlockMissing;
            }
            // A zero count adds no part, so all zeros give an empty string. (2, 0, 3, 1) yields
            // the first-count part, then the room part, joined with ListSep.
            System.Collections.Generic.List<string> parts = new System.Collections.Generic.List<string>();
            if (firstCount > 0)
            {
                parts.Add(FormatNamedCount(Strings.TitleBlockOneWord, firstCount));
            }
            if (secondCount > 0)
            {
                parts.Add(FormatNamedCount(Strings.RoomOneWord, secondCount));
            }
            if (levels > 0)
            {
                parts.Add(Strings.LevelCount + levels + Strings.LevelSuffix);
            }
            return string.Join(Strings.ListSep, parts);
        }

        public static string FormatMarked(string text, string name)
        {
            // A null name falls back to MarkedNone.
            return Strings.MarkedPrefix + text + Strings.MarkedSep + (name != null ? Strings.SheetOpen + name + Strings.SheetClose : Strings.MarkedNone);
        }

        public static string FormatMarkedText(string text)
        {
            return Strings.MarkedPrefix + text + Strings.TitleBlockClose;
        }

        public static string FormatTagged(string text, string name)
        {
            // A null name ends the text with LevelSuffix, as in FormatPair.
            return Strings.TaggedPrefix + text + Strings.TaggedSep + (name != null ? Strings.TaggedOpen + name + Strings.SheetClose : Strings.LevelSuffix);
        }

        public static string FormatTaggedText(string text)
        {
            return Strings.TaggedPrefix + text + Strings.TaggedSuffix;
        }
    }
}

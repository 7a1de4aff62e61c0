/*
 * Supplies the export dialog with its choice lists and builds the notice shown when an export
 * ends. Each option method returns a new list that pairs an enum value with a localized label, so
 * callers may change the list they get back. CreateSummary turns the sheet count, warnings and
 * errors into a short status line and a longer text. ResolveOpenAction then uses the notice's
 * Detailed flag to pick between asking about the folder, showing a message or showing nothing.
 */
using System.Collections.Generic;
using System.Linq;
using AlraDex.SheetExport.Models;
using Strings = LocalizedStrings.ExportStrings;

namespace ExportIcons
{
    public static class ExportOptions
    {
        public const string ActiveDwgSetup = "Активная настройка";

        public static List<OptionItem<ExportMethod>> ExportMethodOptions()
        {
            return new List<OptionItem<ExportMethod>>
            {
                new OptionItem<ExportMethod>(ExportMethod.Native, Strings.MethodNative()),
                new OptionItem<ExportMethod>(ExportMethod.Printer, Strings.MethodPrinter()),
            };
        }

        public static List<OptionItem<ColorMode>> ColorModeOptions()
        {
            return new List<OptionItem<ColorMode>>
            {
                new OptionItem<ColorMode>(ColorMode.Color,     Strings.ColorModeColor()),
                new OptionItem<ColorMode>(ColorMode.BlackWhite, Strings.ColorModeBlackWhite()),
                new OptionItem<ColorMode>(ColorMode.GrayScale,  Strings.ColorModeGrayScale()),
            };
        }

        // Вариант с пустым значением первым пунктом.
        public static List<OptionItem<ColorMode?>> NullableColorModeOptions()
        {
            return new List<OptionItem<ColorMode?>>
            {
                new OptionItem<ColorMode?>(null,              Strings.ColorModeNotSet()),
                new OptionItem<ColorMode?>(ColorMode.Color,   Strings.NullableColorModeColor()),
                new OptionItem<ColorMode?>(ColorMode.BlackWhite, Strings.NullableColorModeBlackWhite()),
                new OptionItem<ColorMode?>(ColorMode.GrayScale,  Strings.NullableColorModeGrayScale()),
            };
        }

        public static List<OptionItem<RasterQuality>> RasterQualityOptions()
        {
            return new List<OptionItem<RasterQuality>>
            {
                new OptionItem<RasterQuality>(RasterQuality.Low,         Strings.RasterQualityLow()),
                new OptionItem<RasterQuality>(RasterQuality.Medium,      Strings.RasterQualityMedium()),
                new OptionItem<RasterQuality>(RasterQuality.High,        Strings.RasterQualityHigh()),
                new OptionItem<RasterQuality>(RasterQuality.Presentation,Strings.RasterQualityPresentation()),
            };
        }

        public static List<OptionItem<GraphicsProcessing>> GraphicsProcessingOptions()
        {
            return new List<OptionItem<GraphicsProcessing>>
            {
                new OptionItem<GraphicsProcessing>(GraphicsProcessing.Vector, Strings.GraphicsVector()),
                new OptionItem<GraphicsProcessing>(GraphicsProcessing.Raster, Strings.GraphicsRaster()),
            };
        }

        public static List<OptionItem<FitMode>> FitModeOptions()
        {
            return new List<OptionItem<FitMode>>
            {
                new OptionItem<FitMode>(FitMode.FitToPage, Strings.FitModeFitToPage()),
                new OptionItem<FitMode>(FitMode.Zoom,      Strings.FitModeZoom()),
            };
        }

        public static List<OptionItem<Placement>> PlacementOptions()
        {
            return new List<OptionItem<Placement>>
            {
                new OptionItem<Placement>(Placement.Center,       Strings.PlacementCenter()),
                new OptionItem<Placement>(Placement.OffsetMargin, Strings.PlacementOffsetMargin()),
            };
        }

        /// <summary>
        /// Returns five localized labels in a fixed order. Each call builds a new list.
        /// </summary>
        public static List<string> ExportLabels()
        {
            return new List<string>
            {
                Strings.ExportLabel1(),
                Strings.ExportLabel2(),
                Strings.ExportLabel3(),
                Strings.ExportLabel4(),
                Strings.ExportLabel5(),
            };
        }
    }

    // Итог экспорта: текст сообщения и выбор действия после завершения.
    public sealed class ExportNotice
    {
        public const string Title = "AlraDex: экспорт листов";
        public const string OpenFolder = "Открыть папку";
        public const string Close = "Закрыть";
        public const string Remember = "Применять выбранное действие в дальнейшем";
        // Сколько имён показываем в тексте списком.
        private const int Listed = 12;
        /// <summary>
        /// Private, so a notice can only come from CreateSummary.
        /// </summary>
        private ExportNotice(string line, string text, bool detailed)
        {
            Line = line;
            Text = text;
            Detailed = detailed;
        }
        /// <summary>
        /// Line holds the short status. Text always begins with that same string and adds the
        /// listed names after it.
        /// </summary>
        public string Line { get; }
        public string Text { get; }
        public bool Detailed { get; }
        /// <summary>
        /// A null warnings or errors list counts as empty.
        /// </summary>
        public static ExportNotice CreateSummary(string note, int count, IList<string> warnings, IList<string> errors)
        {
            warnings = warnings ?? new List<string>();
            errors = errors ?? new List<string>();
            // SummaryFormat takes the count and two optional parts, and a part is an empty string
            // when its count is zero. For example, count 5 with 2 warnings and no errors passes
            // WarningsCountPrefix + "2" as the second part and an empty third part.
            var line = StatusComposer.Compose(new[]
            {
                note,
                string.Format(Strings.SummaryFormat(), count,
                    warnings.Count > 0 ? Strings.WarningsCountPrefix() + warnings.Count : string.Empty,
                    errors.Count > 0 ? Strings.ErrorsCountPrefix() + errors.Count : string.Empty)
            });
            var text = line;
            // Only the first Listed (12) warnings are shown. No suffix says how many more there
            // are.
            if (warnings.Count > 0)
                text += Strings.ListSeparator() + string.Join(Strings.ListSeparator(), warnings.Take(Listed));
            // Errors go after their own header. For 15 errors, the first 12 are listed and then
            // MoreSuffix + "3" is added.
            if (errors.Count > 0)
                text += Strings.ErrorsHeader() + string.Join(Strings.ListSeparator(), errors.Take(Listed))
                    + (errors.Count > Listed ? Strings.MoreSuffix() + (errors.Count - Listed) : string.Empty);
            // Detailed is true if there is any warning or error, or if note is not null. An
            // empty-string note still counts.
            return new ExportNotice(line, text, warnings.Count > 0 || errors.Count > 0 || note != null);
        }
        // Спрашиваем, только если экспорт удался, а действие с папкой не задано заранее;
        // иначе показываем сообщение, если есть что сообщить.
        public PromptKind ResolveOpenAction(bool succeeded, OpenFolderMode mode)
        {
            // Asking wins even when Detailed is true, so the summary text is not what the user
            // sees in that case.
            if (succeeded && mode != OpenFolderMode.Always && mode != OpenFolderMode.Never)
                return PromptKind.Ask;
            // A failed export, or a fixed Always/Never mode, with no warnings, no errors and a
            // null note shows nothing at all.
            if (!Detailed)
                return PromptKind.None;
            return PromptKind.Message;
        }
    }
}

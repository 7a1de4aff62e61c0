using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using AlraDex.Core;
using AlraDex.Core.Watch;
using Colorizing;
using Strings;

namespace AlraDex.Graphics.Services
{
    /// <summary>The texts that sum up the counts of the steps.</summary>
    public static class GraphicsNotes
    {
        public const string ColorizeBack = "Раскраска снова на виде, легенда снова верна.";

        public const string RoomDeleted = "удалено";

        public const string RoomUnplaced = "снято";

        /// <summary>The text for the positive counts, null if there are none.</summary>
        public static string LegendBack(IEnumerable<KeyValuePair<string, int>> operations)
        {
            // Only counts above zero take part, so zero or negative entries never show up in the
            // text.
            var mine = (operations ?? Enumerable.Empty<KeyValuePair<string, int>>())
                .Where(pair => pair.Value > 0).ToList();
            if (mine.Count == 0)
            {
                return null;
            }
            if (mine.Count == 1)
            {
                var number = mine[0].Value;
                // A single operation is named, with the singular form when its count is 1; several
                // operations only give their total.
                return (number == 1 ? StringTable.StringEntry181() : StringTable.StringEntry161()) + mine[0].Key
                    + StringTable.StringEntry182() + number.ToString() + StringTable.StringEntry68();
            }
            return StringTable.StringEntry183() + mine.Sum(pair => pair.Value).ToString() + StringTable.StringEntry68();
        }

        /// <summary>The name with its decoration.</summary>
        public static string DecorateName(string command)
        {
            return StringTable.StringEntry135() + command + StringTable.StringEntry184();
        }

        /// <summary>The note that the coloured view, deleted before, is in the model again.</summary>
        public static string ViewBack(string view)
        {
            return "Вид " + DecorateName(view) + " снова в модели.";
        }

        public static GoneNotice<long> ParameterNotice()
        {
            return new GoneNotice<long>(null, Glue.Sentences, null);
        }

        /// <summary>The text for a count of one operation, null if the count is not positive.</summary>
        public static string RoomsGone(string operation, int count)
        {
            if (count <= 0)
            {
                return null;
            }
            if (operation != StringTable.StringEntry63())
            {
                // One operation has its own wording and every other operation shares the general
                // one.
                return (count == 1 ? StringTable.StringEntry186() : StringTable.StringEntry185()) + StringTable.StringEntry187() + count.ToString() + StringTable.StringEntry68();
            }
            return (count == 1 ? StringTable.StringEntry189() : StringTable.StringEntry188()) + StringTable.StringEntry190() + count.ToString() + StringTable.StringEntry68();
        }

        /// <summary>The text for a count, null if the count is not positive.</summary>
        public static string RoomsBack(int count)
        {
            if (count <= 0)
            {
                return null;
            }
            return (count == 1 ? StringTable.StringEntry192() : StringTable.StringEntry191()) + StringTable.StringEntry193() + count.ToString() + StringTable.StringEntry68();
        }

        public static GoneNotice<long> HatchNotice()
        {
            return new GoneNotice<long>(RoomsGone, Glue.Sentences, null);
        }
    }

    /// <summary>One distinct value of the parameter with its elements and its color.</summary>
    public class ColorGroup
    {
        /// <summary>The parameter value, as Revit shows it.</summary>
        public string Value;

        /// <summary>The number of the elements that hold it.</summary>
        public int Count;

        /// <summary>The color of the value in the legend.</summary>
        public byte R, G, B;

        /// <summary>The value for the legend, marked when the element has no value at all.</summary>
        public string Display
        {
            get
            {
                // An element without any value falls into the group with the empty value, and the
                // legend shows it with a marker text.
                return string.IsNullOrEmpty(Value) ? StringTable.StringEntry194() : Value;
            }
        }

        /// <summary>How many elements hold the value.</summary>
        public string Detail
        {
            get { return StringTable.StringEntry195() + Count.ToString(); }
        }

        /// <summary>The elements that hold the value.</summary>
        public List<ElementId> Ids = new List<ElementId>();
    }

    /// <summary>The result of counting the values of a parameter.</summary>
    public class GraphicsResult
    {
        /// <summary>The elements that hold a parameter value.</summary>
        public int Elements;

        /// <summary>The distinct values, the greatest first.</summary>
        public List<ColorGroup> Groups = new List<ColorGroup>();

        /// <summary>The processing error if everything failed.</summary>
        public string Error;

        /// <summary>How many elements could not be read.</summary>
        public int Failed;
    }

    /// <summary>Finds, groups and paints the elements of a category by a parameter value.</summary>
    public static class GraphicsService
    {
        public const string ColorizeName = "AlraDex: раскраска по параметру";

        /// <summary>The elements of a category, in the whole project or in the view.</summary>
        public static List<Element> Collect(Document document, View view, ElementId categoryId, bool whole)
        {
            var elements = new List<Element>();
            // A null or invalid category gives an empty list instead of an error.
            if (document == null || categoryId == null || categoryId == ElementId.InvalidElementId)
            {
                return elements;
            }
            try
            {
                // The view id is used only when the whole project is not wanted, so in that case
                // view must not be null.
                var collector = whole
                    ? new FilteredElementCollector(document)
                    : new FilteredElementCollector(document, view.Id);
                elements.AddRange(collector.OfCategoryId(categoryId).WhereElementIsNotElementType());
            }
            catch
            {
            }
            return elements;
        }

        /// <summary>The string value of a parameter, the element first then the element type.</summary>
        public static string ReadParameterText(Element element, string name)
        {
            if (element == null || string.IsNullOrEmpty(name))
            {
                return string.Empty;
            }
            try
            {
                // An empty result from the element does not fall through to the type; only null,
                // meaning no parameter of that name, does.
                var text = Value(element.GetParameters(name));
                if (text != null)
                {
                    return text;
                }
                var elementType = GetElementType(element);
                return elementType != null ? Value(elementType.GetParameters(name)) ?? string.Empty : string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>The element type of an element, if any.</summary>
        public static ElementType GetElementType(Element element)
        {
            try
            {
                var typeId = element.GetTypeId();
                if (typeId == null || typeId == ElementId.InvalidElementId)
                {
                    return null;
                }
                return element.Document.GetElement(typeId) as ElementType;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>The first non empty value of the parameters, empty if all are empty, null if there are none.</summary>
        private static string Value(System.Collections.Generic.IList<Parameter> parameters)
        {
            // Null means the parameter does not exist, which lets the caller try the element type
            // next.
            if (parameters == null || parameters.Count == 0)
            {
                return null;
            }
            foreach (var parameter in parameters)
            {
                var text = Value(parameter);
                if (!string.IsNullOrEmpty(text))
                {
                    return text;
                }
            }
            return string.Empty;
        }

        /// <summary>The value of a parameter, the number as the model shows it.</summary>
        private static string Value(Parameter parameter)
        {
            try
            {
                if (parameter == null)
                {
                    return string.Empty;
                }
                if (parameter.StorageType == StorageType.String)
                {
                    return parameter.AsString() ?? string.Empty;
                }
                // The formatted value, with units, is preferred so that the groups match what the
                // model shows.
                var text = parameter.AsValueString();
                if (!string.IsNullOrEmpty(text))
                {
                    return text;
                }
                if (!parameter.HasValue)
                {
                    return string.Empty;
                }
                if (parameter.StorageType == StorageType.Integer)
                {
                    return parameter.AsInteger().ToString(CultureInfo.CurrentCulture);
                }
                if (parameter.StorageType == StorageType.Double)
                {
                    return parameter.AsDouble().ToString(StringTable.StringEntry196(), CultureInfo.CurrentCulture);
                }
                return string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>Paints the surfaces and cuts with the pattern and color.</summary>
        private static void Override(OverrideGraphicSettings settings, ElementId patternId, Color color)
        {
            settings.SetSurfaceForegroundPatternId(patternId);
            settings.SetSurfaceForegroundPatternColor(color);
            settings.SetSurfaceForegroundPatternVisible(true);
            settings.SetCutForegroundPatternId(patternId);
            settings.SetCutForegroundPatternColor(color);
            settings.SetCutForegroundPatternVisible(true);
            settings.SetProjectionLineColor(color);
        }

        /// <summary>Removes the patterns and colors from the settings.</summary>
        private static void Clear(OverrideGraphicSettings settings)
        {
            settings.SetSurfaceForegroundPatternId(ElementId.InvalidElementId);
            settings.SetSurfaceForegroundPatternColor(Color.InvalidColorValue);
            // Visibility is set back to true because Tampered counts a hidden pattern as an
            // override.
            settings.SetSurfaceForegroundPatternVisible(true);
            settings.SetCutForegroundPatternId(ElementId.InvalidElementId);
            settings.SetCutForegroundPatternColor(Color.InvalidColorValue);
            settings.SetCutForegroundPatternVisible(true);
            settings.SetProjectionLineColor(Color.InvalidColorValue);
        }

        /// <summary>True if the settings paint the surfaces with a color.</summary>
        private static bool Painted(OverrideGraphicSettings settings)
        {
            if (settings == null)
            {
                return false;
            }
            try
            {
                return Valid(settings.SurfaceForegroundPatternId)
                    || Valid(settings.SurfaceForegroundPatternColor)
                    || Valid(settings.CutForegroundPatternId)
                    || Valid(settings.CutForegroundPatternColor)
                    || Valid(settings.ProjectionLineColor);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>Why the colors cannot be kept on the view, null if they can.</summary>
        private static string ViewIsRefusing(Document document, View view)
        {
            if (document == null || view == null)
            {
                return StringTable.StringEntry201();
            }
            if (view.IsTemplate || view is ViewSheet)
            {
                return StringTable.StringEntry202();
            }
            bool allowed;
            try
            {
                // If the check itself throws, the view is treated as allowing overrides.
                allowed = view.AreGraphicsOverridesAllowed();
            }
            catch
            {
                allowed = true;
            }
            if (!allowed)
            {
                return StringTable.StringEntry203() + ViewName(view) + StringTable.StringEntry204();
            }
            var reason = new BusyChecks.BusyChecker(document).GetBusyReason(view.Id);
            if (reason != null)
            {
                return StringTable.StringEntry135() + ViewName(view) + StringTable.StringEntry205() + reason + StringTable.StringEntry68();
            }
            return null;
        }

        private static string ViewName(View view)
        {
            try
            {
                return view.Name ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>Counts the elements by value of a parameter, the greatest counts first.</summary>
        public static List<ColorGroup> GroupByParameter(IEnumerable<Element> elements, string name)
        {
            // Values that compare equal in the current culture share one group.
            var groups = new Dictionary<string, ColorGroup>(System.StringComparer.CurrentCulture);
            foreach (var element in elements)
            {
                var value = ReadParameterText(element, name);
                ColorGroup group;
                if (!groups.TryGetValue(value, out group))
                {
                    groups[value] = group = new ColorGroup { Value = value };
                }
                group.Count++;
                group.Ids.Add(element.Id);
            }
            // Sorting by count before coloring gives the largest group the first palette color.
            var list = groups.Values.OrderByDescending(group => group.Count).ToList();
            for (var index = 0; index < list.Count; index++)
            {
                var color = ColorPalette.GetColor(index);
                list[index].R = color[0];
                list[index].G = color[1];
                list[index].B = color[2];
            }
            return list;
        }

        /// <summary>The groups the category's elements would make, from the elements read on the view or, if none are given, from the view.</summary>
        public static List<ColorGroup> Forecast(Document document, View view, ElementId categoryId, string name, IList<Element> onView)
        {
            return GroupByParameter(onView ?? Collect(document, view, categoryId, false), name);
        }

        /// <summary>Paints the category's elements on the view, a solid fill in the colour of their value, in one edit named <see cref="ColorizeName"/>.</summary>
        public static GraphicsResult Colorize(Document document, View view, ElementId categoryId, string name)
        {
            var result = new GraphicsResult { Error = ViewIsRefusing(document, view) };
            if (result.Error != null)
            {
                return result;
            }
            var groups = GroupByParameter(Collect(document, view, categoryId, false), name);
            var solid = SolidFill(document);
            result.Error = Edit(document, ColorizeName, () =>
            {
                foreach (var group in groups)
                {
                    var color = new Color(group.R, group.G, group.B);
                    foreach (var id in group.Ids)
                    {
                        var settings = view.GetElementOverrides(id);
                        Override(settings, solid, color);
                        view.SetElementOverrides(id, settings);
                        result.Elements++;
                    }
                }
            });
            if (result.Error == null)
            {
                result.Groups = groups;
            }
            return result;
        }

        /// <summary>Takes the colours off the category's elements on the view; their other overrides stay.</summary>
        public static GraphicsResult Reset(Document document, View view, ElementId categoryId)
        {
            return Clear(document, view, Collect(document, view, categoryId, false), Painted, settings =>
            {
                Clear(settings);
                return settings;
            });
        }

        /// <summary>Removes every override of every element on the view, whoever set it.</summary>
        public static GraphicsResult ResetAll(Document document, View view)
        {
            var elements = document == null || view == null ? new List<Element>() : new FilteredElementCollector(document, view.Id).ToList();
            return Clear(document, view, elements, Tampered, settings => new OverrideGraphicSettings());
        }

        private static GraphicsResult Clear(Document document, View view, IEnumerable<Element> elements, Func<OverrideGraphicSettings, bool> overridden, Func<OverrideGraphicSettings, OverrideGraphicSettings> cleared)
        {
            var result = new GraphicsResult { Error = ViewIsRefusing(document, view) };
            if (result.Error != null)
            {
                return result;
            }
            var ids = elements.Select(element => element.Id).Where(id => overridden(view.GetElementOverrides(id))).ToList();
            result.Error = Edit(document, "AlraDex: сброс раскраски", () =>
            {
                foreach (var id in ids)
                {
                    view.SetElementOverrides(id, cleared(view.GetElementOverrides(id)));
                    result.Elements++;
                }
            });
            return result;
        }

        /// <summary>Runs the edit in one transaction: null when it is committed, else why Revit rolled it back.</summary>
        private static string Edit(Document document, string name, Action work)
        {
            using (var transaction = ApiContext.Begin(document, name))
            {
                work();
                string error;
                return ApiContext.Commit(transaction, out error) ? null : ApiContext.RolledBack("Revit отменил правку, вид не изменён.", error);
            }
        }

        /// <summary>True if the settings override anything at all.</summary>
        private static bool Tampered(OverrideGraphicSettings settings)
        {
            if (settings == null)
            {
                return false;
            }
            try
            {
                var noPen = OverrideGraphicSettings.InvalidPenNumber;
                if (Valid(settings.ProjectionLineColor) || Valid(settings.ProjectionLinePatternId)
                    || settings.ProjectionLineWeight != noPen)
                {
                    return true;
                }
                if (Valid(settings.CutLineColor) || Valid(settings.CutLinePatternId)
                    || settings.CutLineWeight != noPen)
                {
                    return true;
                }
                if (Valid(settings.SurfaceForegroundPatternColor)
                    || Valid(settings.SurfaceForegroundPatternId)
                    || !settings.IsSurfaceForegroundPatternVisible)
                {
                    return true;
                }
                if (Valid(settings.SurfaceBackgroundPatternColor)
                    || Valid(settings.SurfaceBackgroundPatternId)
                    || !settings.IsSurfaceBackgroundPatternVisible)
                {
                    return true;
                }
                if (Valid(settings.CutForegroundPatternColor)
                    || Valid(settings.CutForegroundPatternId)
                    || !settings.IsCutForegroundPatternVisible)
                {
                    return true;
                }
                if (Valid(settings.CutBackgroundPatternColor)
                    || Valid(settings.CutBackgroundPatternId)
                    || !settings.IsCutBackgroundPatternVisible)
                {
                    return true;
                }
                if (settings.DetailLevel != ViewDetailLevel.Undefined)
                {
                    return true;
                }
                if (settings.Halftone)
                {
                    return true;
                }
                if (settings.Transparency > 0)
                {
                    return true;
                }
            }
            catch
            {
            }
            return false;
        }

        private static bool Valid(Color color)
        {
            return color != null && color.IsValid;
        }

        private static bool Valid(ElementId id)
        {
            return id != null && id != ElementId.InvalidElementId;
        }

        /// <summary>The solid fill pattern of the project, InvalidElementId if there is none.</summary>
        private static ElementId SolidFill(Document document)
        {
            try
            {
                var fill = new FilteredElementCollector(document)
                    .OfClass(typeof(FillPatternElement)).Cast<FillPatternElement>()
                    .FirstOrDefault(pattern => pattern.GetFillPattern() != null && pattern.GetFillPattern().IsSolidFill);
                return fill != null ? fill.Id : ElementId.InvalidElementId;
            }
            catch
            {
                return ElementId.InvalidElementId;
            }
        }

        /// <summary>The elements of a category whose value matches the condition.</summary>
        public static List<ElementId> Select(Document document, View view, ElementId categoryId, string name, FilterOperator condition, string reference, bool whole)
        {
            var ids = new List<ElementId>();
            // The project's digit grouping symbol is read once and used for every element.
            var separator = GetDigitSeparator(document);
            foreach (var element in Collect(document, view, categoryId, whole))
            {
                // The element's value and the reference are both parsed with the project separator.
                if (FilterEvaluator.Matches(ReadParameterText(element, name), condition, reference, separator))
                {
                    ids.Add(element.Id);
                }
            }
            return ids;
        }

        /// <summary>The digit grouping symbol of the project units, null if it is neither a dot nor a comma.</summary>
        public static char? GetDigitSeparator(Document document)
        {
            try
            {
                switch (document.GetUnits().DigitGroupingSymbol)
                {
                    case DigitGroupingSymbol.Comma:
                        return ',';
                    case DigitGroupingSymbol.Dot:
                        return '.';
                    default:
                        return null;
                }
            }
            catch
            {
                return null;
            }
        }
    }
}

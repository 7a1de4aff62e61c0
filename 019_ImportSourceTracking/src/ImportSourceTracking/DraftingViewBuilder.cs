/*
 * Builds the Revit views that receive imported table content, and names, tags and labels that
 * content. DraftingViewBuilder creates a drafting view or duplicates a legend under a unique,
 * sanitized name, and it gathers the view-owned elements of its content categories, optionally
 * only those carrying the entity that CellSchemaTagger writes. ViewLabelBuilder passes those
 * element ids to a worksharing-ownership object and turns the answer into a title through
 * TextSanitizer. TextSanitizer also cleans names and formats numbers with one fixed culture. The
 * methods that create views or set entities change the document but start no transaction
 * themselves, so the caller must already have one open.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Strings;
using Autodesk.Revit.DB;
using IO = System.IO;
using AlraDex.TableImport.Models;

namespace ImportSourceTracking
{
    public static partial class DraftingViewBuilder
    {
        private const double TextInsetMm = 1.0;

        /// <summary>
        /// One typographic point is 1/72 inch, so 25.4 / 72 gives this millimetre factor; PtToMm
        /// repeats the same literal.
        /// </summary>
        private const double MmPerPt = 0.35277777777777775;

        /// <summary>
        /// The order of this array fixes the slot order of the list array that CollectByCategory
        /// returns.
        /// </summary>
        private static readonly BuiltInCategory[] ContentCategories;

        /// <summary>
        /// Uses the first drafting ViewFamilyType the collector finds and throws when the document
        /// has none; the new view is named through GetUniqueViewName.
        /// </summary>
        private static View CreateDraftingView(Document doc, ImportSettings settings)
        {
            ViewFamilyType familyType = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>().FirstOrDefault((ViewFamilyType t) => t.ViewFamily == ViewFamily.Drafting);
            if (familyType == null)
            {
                throw new InvalidOperationException(StringTable.LoadString347());
            }
            ViewDrafting view = ViewDrafting.Create(doc, familyType.Id);
            view.Name = GetUniqueViewName(doc, settings);
            return view;
        }

        /// <summary>
        /// Needs at least one non-template legend in the document to copy, otherwise it throws.
        /// ViewDuplicateOption.Duplicate copies the view without its detail elements, and the copy
        /// is renamed before the view is passed on.
        /// </summary>
        private static View DuplicateLegendView(Document doc, ImportSettings settings, List<string> warnings)
        {
            View legend = new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>().FirstOrDefault((View t) => t.ViewType == ViewType.Legend && !t.IsTemplate);
            if (legend == null)
            {
                throw new InvalidOperationException(StringTable.LoadString348());
            }
            ElementId newId = legend.Duplicate(ViewDuplicateOption.Duplicate);
            // The element behind the new id is cast to View; a null result aborts with an
            // exception instead of returning a partly built view.
            View view = doc.GetElement(newId) as View;
            if (view == null)
            {
                throw new InvalidOperationException(StringTable.LoadString349());
            }
            view.Name = GetUniqueViewName(doc, settings);
            A(doc, view, warnings);
            return view;
        }

        /// <summary>
        /// The base name is the trimmed ViewName or, when that is blank, the file name of LastFile
        /// without its extension, then sanitized; a blank result falls back to a fixed text. For
        /// example, LastFile "D:\data\Plan.xlsx" gives base "Plan". If "Plan" is already taken,
        /// candidates are "Plan" + separator + "2" + closing text, then 3 and so on, until one is
        /// free.
        /// </summary>
        private static string GetUniqueViewName(Document doc, ImportSettings settings)
        {
            string baseName = TextSanitizer.SanitizeName(string.IsNullOrWhiteSpace(settings.ViewName) ? IO.Path.GetFileNameWithoutExtension(settings.LastFile) : settings.ViewName.Trim());
            if (string.IsNullOrWhiteSpace(baseName))
            {
                baseName = StringTable.LoadString329();
            }
            // All view names are read once before the loop, and comparisons ignore case under the
            // current culture, so an existing "plan" also blocks "Plan".
            HashSet<string> existing = new HashSet<string>(new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>().Select((View t) => t.Name), StringComparer.CurrentCultureIgnoreCase);
            string name = baseName;
            int index = 2;
            while (existing.Contains(name))
            {
                string prefix = baseName;
                string separator = StringTable.LoadString287();
                int number = index++;
                name = prefix + separator + number.ToString() + StringTable.LoadString104();
            }
            return name;
        }

        /// <summary>
        /// Returns one list per entry of ContentCategories at the same index. Each category runs
        /// its own document-wide collector of instances and keeps only those whose OwnerViewId
        /// equals the view, that is, elements drawn in that view alone. When onlyTagged is true, an
        /// element must also carry the cell tag entity.
        /// </summary>
        private static List<ElementId>[] CollectByCategory(Document doc, View view, bool onlyTagged)
        {
            List<ElementId>[] result = new List<ElementId>[ContentCategories.Length];
            for (int i = 0; i < ContentCategories.Length; i++)
            {
                List<ElementId> ids = new List<ElementId>();
                foreach (Element element in new FilteredElementCollector(doc).OfCategory(ContentCategories[i]).WhereElementIsNotElementType())
                {
                    if (element.OwnerViewId == view.Id)
                    {
                        if (!onlyTagged || CellSchemaTagger.HasCellTag(element))
                        {
                            ids.Add(element.Id);
                        }
                    }
                }
                result[i] = ids;
            }
            return result;
        }

        /// <summary>
        /// Flattens the per-category lists in category order; a null document or view yields an
        /// empty list instead of an exception.
        /// </summary>
        public static List<ElementId> CollectViewContent(Document doc, View view, bool onlyTagged)
        {
            List<ElementId> result = new List<ElementId>();
            if (doc == null || view == null)
            {
                return result;
            }
            foreach (List<ElementId> ids in CollectByCategory(doc, view, onlyTagged))
            {
                result.AddRange(ids);
            }
            return result;
        }

        /// <summary>
        /// Lists only the counts above zero, each as a label followed by its number, joins them
        /// with one separator and wraps the result in opening and closing texts; when every count
        /// is zero, the wrapper surrounds an empty middle.
        /// </summary>
        private static string DescribeCounts(ItemCounts counts)
        {
            List<string> parts = new List<string>();
            if (counts.Notes > 0)
            {
                parts.Add(StringTable.LoadString355() + counts.Notes.ToString());
            }
            if (counts.Lines > 0)
            {
                parts.Add(StringTable.LoadString356() + counts.Lines.ToString());
            }
            if (counts.DetailItems > 0)
            {
                parts.Add(StringTable.LoadString357() + counts.DetailItems.ToString());
            }
            if (counts.Fills > 0)
            {
                parts.Add(StringTable.LoadString358() + counts.Fills.ToString());
            }
            return StringTable.LoadString359() + string.Join(StringTable.LoadString133(), parts) + StringTable.LoadString360();
        }

        /// <summary>
        /// Takes whichever FilledRegionType the collector returns first, or null when the document
        /// has none.
        /// </summary>
        private static ElementId GetFilledRegionTypeId(Document doc)
        {
            return new FilteredElementCollector(doc).OfClass(typeof(FilledRegionType)).FirstOrDefault()?.Id;
        }

        /// <summary>
        /// Picks the first fill pattern that is solid and targets drafting; a pattern that throws
        /// while it is read counts as non-matching instead of breaking the search.
        /// </summary>
        private static ElementId GetSolidFillPatternId(Document doc)
        {
            return new FilteredElementCollector(doc).OfClass(typeof(FillPatternElement)).Cast<FillPatternElement>().FirstOrDefault(delegate(FillPatternElement t)
            {
                try
                {
                    FillPattern pattern = t.GetFillPattern();
                    return pattern != null && pattern.IsSolidFill && pattern.Target == FillPatternTarget.Drafting;
                }
                catch
                {
                    return false;
                }
            })?.Id;
        }

        /// <summary>
        /// Chooses a line style that filled regions accept, or returns null with a warning.
        /// </summary>
        private static ElementId GetThinLineStyleId(Document doc, List<string> warnings)
        {
            try
            {
                IList<ElementId> styleIds = FilledRegion.GetValidLineStyleIdsForFilledRegion(doc);
                if (styleIds == null || styleIds.Count == 0)
                {
                    warnings.Add(StringTable.LoadString364());
                    return null;
                }
                ElementId best = null;
                int bestWeight = int.MaxValue;
                foreach (ElementId styleId in styleIds)
                {
                    Category category = (doc.GetElement(styleId) as GraphicsStyle)?.GraphicsStyleCategory;
                    if (category != null)
                    {
                        // A style whose category name matches either of two fixed names is
                        // returned at once, ahead of any weight comparison.
                        if (string.Equals(category.Name, StringTable.LoadString365(), StringComparison.OrdinalIgnoreCase) || string.Equals(category.Name, StringTable.LoadString366(), StringComparison.OrdinalIgnoreCase))
                        {
                            return styleId;
                        }
                        int? weight;
                        try
                        {
                            weight = category.GetLineWeight(GraphicsStyleType.Projection);
                        }
                        catch
                        {
                            weight = null;
                        }
                        // Otherwise the style with the smallest positive projection weight is
                        // kept; weights of zero, unreadable weights and weights equal to the
                        // current best do not replace it, so a tie keeps the earlier style.
                        if (weight.HasValue && weight.Value > 0 && weight.Value < bestWeight)
                        {
                            bestWeight = weight.Value;
                            best = styleId;
                        }
                    }
                }
                if (best != null)
                {
                    return best;
                }
                // The same warning text is added on all three failure paths: no valid styles, no
                // usable weight, or an exception.
                warnings.Add(StringTable.LoadString364());
                return null;
            }
            catch
            {
                warnings.Add(StringTable.LoadString364());
                return null;
            }
        }

        /// <summary>
        /// Caches the [minimum, maximum] allowed text widths per text type. A value the API refuses
        /// to give stays 0, and a partial pair is cached as well, so a failing type is not queried
        /// again.
        /// </summary>
        private static double[] GetTextWidthLimits(Document doc, ElementId typeId, Dictionary<ElementId, double[]> cache)
        {
            if (cache.TryGetValue(typeId, out double[] limits))
            {
                return limits;
            }
            limits = new double[2];
            try
            {
                limits[0] = TextElement.GetMinimumAllowedWidth(doc, typeId);
            }
            catch
            {
            }
            try
            {
                limits[1] = TextElement.GetMaximumAllowedWidth(doc, typeId);
            }
            catch
            {
            }
            cache[typeId] = limits;
            return limits;
        }

        /// <summary>
        /// Maps a cell angle to view rotation: 0 stays 0, 1..90 pass through unchanged, and 91..180
        /// become negative past 90, for example 135 gives -45.
        /// </summary>
        private static double ToRotationDegrees(int angle, List<string> warnings)
        {
            if (angle == 0)
            {
                return 0.0;
            }
            if (angle >= 1 && angle <= 90)
            {
                return angle;
            }
            if (angle >= 91 && angle <= 180)
            {
                return -(angle - 90);
            }
            // Angles below 0 or above 180 become 0 and add their warning only once per list; a
            // null list just skips the warning.
            if (warnings != null && !warnings.Contains(StringTable.LoadString367()))
            {
                warnings.Add(StringTable.LoadString367());
            }
            return 0.0;
        }

        /// <summary>
        /// Runs one step and turns any exception into the given warning, so a single failed change
        /// does not stop the steps after it.
        /// </summary>
        private static void TryApply(Action action, string failureMessage, List<string> warnings)
        {
            try
            {
                action();
            }
            catch
            {
                warnings.Add(failureMessage);
            }
        }

        /// <summary>
        /// Takes the first TextNoteType found, or null when the document has none.
        /// </summary>
        private static ElementId GetTextNoteTypeId(Document doc)
        {
            return new FilteredElementCollector(doc).OfClass(typeof(TextNoteType)).FirstOrDefault()?.Id;
        }

        /// <summary>
        /// Example: 10 pt × 0.35278 ≈ 3.53 mm.
        /// </summary>
        private static double PtToMm(double points)
        {
            return points * 0.35277777777777775;
        }

        /// <summary>
        /// The map holds a number per cell, and a negative number means the cell joins nothing. A
        /// cell merges with its left neighbour only when both hold the same non-negative number;
        /// column 0 and columns at or past colCount answer false. Example: a row of [-1, 4, 4]
        /// gives false at column 1 and true at column 2.
        /// </summary>
        private static bool IsMergedWithLeft(int[,] map, int row, int col, int colCount)
        {
            if (col <= 0 || col >= colCount)
            {
                return false;
            }
            int left = map[row, col - 1];
            int current = map[row, col];
            return left >= 0 && left == current;
        }

        /// <summary>
        /// The same test vertically: row 0 never merges upward, and map values of 7 at rows 0 and 1
        /// of one column make row 1 merged with the row above, while -1 in both does not.
        /// </summary>
        private static bool IsMergedWithAbove(int[,] map, int row, int col, int rowCount)
        {
            if (row <= 0 || row >= rowCount)
            {
                return false;
            }
            int above = map[row - 1, col];
            int current = map[row, col];
            return above >= 0 && above == current;
        }

        /// <summary>
        /// Segments shorter than 1e-6 internal units are skipped and reported as success, since
        /// Line.CreateBound rejects lines that short. A weight without a style leaves the curve's
        /// default style; a null curve or any exception returns false.
        /// </summary>
        private static bool DrawLine(Document doc, View view, XYZ start, XYZ end, int weight, Dictionary<int, GraphicsStyle> styles)
        {
            if (start.DistanceTo(end) < 1E-06)
            {
                return true;
            }
            try
            {
                DetailCurve curve = doc.Create.NewDetailCurve(view, Line.CreateBound(start, end));
                if (curve == null)
                {
                    return false;
                }
                if (styles.TryGetValue(weight, out GraphicsStyle style) && style != null)
                {
                    curve.LineStyle = style;
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Tally of created elements per kind, read by DescribeCounts; Total sums the four fields.
        /// </summary>
        private sealed class ItemCounts
        {
            public int Notes;

            public int Lines;

            public int DetailItems;

            public int Fills;

            public int Total => Notes + Lines + DetailItems + Fills;
        }
    }
    /// <summary>
    /// Marks elements with an extensible-storage entity of one schema and checks for that entity
    /// later.
    /// </summary>
    public static class CellSchemaTagger
    {
        private const string SchemaName = "AlraDexTableCell";

        private const string FieldOwner = "Owner";

        private const string OwnerValue = "AlraDex.TableImport";

        private static readonly System.Guid SchemaGuid = new System.Guid(StringTable.LoadString389());

        /// <summary>
        /// Cached across calls and checked with IsValidObject before reuse; a stale object is
        /// replaced through Lookup or a fresh build.
        /// </summary>
        private static Autodesk.Revit.DB.ExtensibleStorage.Schema _schema;

        /// <summary>
        /// Tries the cached object first, then Lookup by GUID, and only then builds a schema with
        /// public read and write access and one string field; Finish registers the new schema.
        /// </summary>
        private static Autodesk.Revit.DB.ExtensibleStorage.Schema GetOrCreateSchema()
        {
            if (_schema != null && _schema.IsValidObject)
            {
                return _schema;
            }
            _schema = Autodesk.Revit.DB.ExtensibleStorage.Schema.Lookup(SchemaGuid);
            if (_schema != null && _schema.IsValidObject)
            {
                return _schema;
            }
            Autodesk.Revit.DB.ExtensibleStorage.SchemaBuilder builder = new Autodesk.Revit.DB.ExtensibleStorage.SchemaBuilder(SchemaGuid);
            builder.SetSchemaName(StringTable.LoadString384());
            builder.SetReadAccessLevel(Autodesk.Revit.DB.ExtensibleStorage.AccessLevel.Public);
            builder.SetWriteAccessLevel(Autodesk.Revit.DB.ExtensibleStorage.AccessLevel.Public);
            builder.SetVendorId(StringTable.LoadString385());
            builder.AddSimpleField(StringTable.LoadString386(), typeof(string)).SetDocumentation(StringTable.LoadString387());
            _schema = builder.Finish();
            return _schema;
        }

        /// <summary>
        /// Uses Lookup only and never builds the schema, so while no schema with that GUID exists,
        /// every element reads as untagged; any exception also gives false.
        /// </summary>
        public static bool HasCellTag(Autodesk.Revit.DB.Element element)
        {
            if (element == null)
            {
                return false;
            }
            try
            {
                Autodesk.Revit.DB.ExtensibleStorage.Schema schema = Autodesk.Revit.DB.ExtensibleStorage.Schema.Lookup(SchemaGuid);
                if (schema == null || !schema.IsValidObject)
                {
                    return false;
                }
                Autodesk.Revit.DB.ExtensibleStorage.Entity entity = element.GetEntity(schema);
                return entity != null && entity.IsValid();
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Writes one shared entity, holding the owner field, onto each id and returns how many ids
        /// could not be tagged, not how many were, so 0 means full success. If the schema or entity
        /// cannot be prepared, every id counts as failed, so five ids return 5.
        /// </summary>
        public static int TagCells(Autodesk.Revit.DB.Document doc, System.Collections.Generic.IEnumerable<Autodesk.Revit.DB.ElementId> ids)
        {
            if (doc == null || ids == null)
            {
                return 0;
            }
            Autodesk.Revit.DB.ExtensibleStorage.Entity entity;
            try
            {
                entity = new Autodesk.Revit.DB.ExtensibleStorage.Entity(GetOrCreateSchema());
                entity.Set(StringTable.LoadString386(), StringTable.LoadString388());
            }
            catch
            {
                int total = 0;
                foreach (Autodesk.Revit.DB.ElementId id in ids)
                {
                    total++;
                }
                return total;
            }
            int failed = 0;
            foreach (Autodesk.Revit.DB.ElementId id in ids)
            {
                try
                {
                    Autodesk.Revit.DB.Element element = doc.GetElement(id);
                    // Ids that no longer resolve to an element count as failures.
                    if (element == null)
                    {
                        failed++;
                        continue;
                    }
                    element.SetEntity(entity);
                }
                catch
                {
                    failed++;
                }
            }
            return failed;
        }
    }
    public static class ViewLabelBuilder
    {
        /// <summary>
        /// Returns null unless the document is workshared. The view's own id is queried first;
        /// otherwise the view's content ids, with the same onlyTagged filter, are queried, and the
        /// out collection from that call supplies both the count and the names for BuildTitle.
        /// </summary>
        public static string GetViewLabel(Document doc, View view, bool viewOnly, bool onlyTagged)
        {
            if (doc == null || view == null || !doc.IsWorkshared)
            {
                return null;
            }
            global::B.WorksharingOwnership ownership = new global::B.WorksharingOwnership(doc);
            string owner = ownership.A(view.Id);
            // The single | evaluates both operands; a value for the view or viewOnly set to true
            // leads to this return. With viewOnly true and a null owner, BuildTitle receives a
            // null owner and a zero count and returns null.
            if (owner != null | viewOnly)
            {
                return TextSanitizer.BuildTitle(owner, 0, null);
            }
            ownership.A(DraftingViewBuilder.CollectViewContent(doc, view, onlyTagged), out var borrowed);
            return TextSanitizer.BuildTitle(null, borrowed.Count, from t in borrowed
                                                                  select t.Value);
        }

        /// <summary>
        /// The default branch covers every kind other than Schedule and Legend and matches drafting
        /// views.
        /// </summary>
        private static bool MatchesKind(View view, ImportViewKind kind)
        {
            switch (kind)
            {
                case ImportViewKind.Schedule:
                    return view is ViewSchedule;
                case ImportViewKind.Legend:
                    return view.ViewType == ViewType.Legend;
                default:
                    return view.ViewType == ViewType.DraftingView;
            }
        }

        /// <summary>
        /// Every kind other than Schedule and Legend gets the drafting label text.
        /// </summary>
        public static string GetViewKindLabel(ImportViewKind kind)
        {
            switch (kind)
            {
                case ImportViewKind.Schedule:
                    return StringTable.LoadString125();
                case ImportViewKind.Legend:
                    return StringTable.LoadString283();
                default:
                    return StringTable.LoadString284();
            }
        }
    }
    /// <summary>
    /// Shapes user-facing text: cell-limit messages, culture-fixed numbers, cleaned view names and
    /// ownership titles.
    /// </summary>
    public static class TextSanitizer
    {
        /// <summary>
        /// One culture, named by a string-table entry, formats every number here, so the output
        /// does not follow the user's locale.
        /// </summary>
        private static readonly System.Globalization.CultureInfo Ru = System.Globalization.CultureInfo.GetCultureInfo(StringTable.LoadString413());
        /// <summary>
        /// The largest cell count CellLimitMessage accepts: 20000 gives null, 20001 gives a
        /// message.
        /// </summary>
        public const long MaxCells = 20000L;
        private const string Forbidden = "\\:{}[]|;<>?`~";

        public static string CellLimitMessage(long cellCount)
        {
            if (cellCount <= MaxCells)
            {
                return null;
            }
            return StringTable.LoadString398() + FormatNumber(cellCount) + StringTable.LoadString399() + FormatNumber(MaxCells) + StringTable.LoadString400();
        }

        public static string FormatNumber(long value)
        {
            return value.ToString(StringTable.LoadString401(), Ru);
        }

        /// <summary>
        /// Turns angle, square and curly brackets into parentheses, replaces listed characters and
        /// control characters with spaces, and rejoins the remaining words; null becomes an empty
        /// string.
        /// </summary>
        public static string SanitizeName(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return name ?? string.Empty;
            }
            System.Text.StringBuilder builder = new System.Text.StringBuilder(name.Length);
            string[] words;
            foreach (char ch in name)
            {
                switch (ch)
                {
                case '<':
                case '[':
                case '{':
                    builder.Append('(');
                    break;
                case '>':
                case ']':
                case '}':
                    builder.Append(')');
                    break;
                default:
                    // The characters listed in one string-table entry and all control characters
                    // become spaces, which the split below then drops.
                    builder.Append((StringTable.LoadString402().IndexOf(ch) >= 0 || char.IsControl(ch)) ? ' ' : ch);
                    break;
                }
            }
            // Splitting on spaces with empty entries removed collapses runs of spaces and trims
            // both ends, so "a<b>  c" yields the words "a(b)" and "c" before the join.
            words = builder.ToString().Split(new char[]{' '}, System.StringSplitOptions.RemoveEmptyEntries);
            return string.Join(StringTable.LoadString246(), words);
        }

        /// <summary>
        /// A non-empty owner gives a title naming that owner alone. Otherwise a count of zero or
        /// less gives null, and a positive count gives a title with the formatted count and up to
        /// two names.
        /// </summary>
        public static string BuildTitle(string owner, int count, System.Collections.Generic.IEnumerable<string> owners)
        {
            if (!string.IsNullOrEmpty(owner))
            {
                return StringTable.LoadString403() + owner + StringTable.LoadString404();
            }
            if (count <= 0)
            {
                return null;
            }
            // Blank names are dropped, prefixes stripped, duplicates removed ignoring case, and at
            // most two names kept in first-seen order; owners "x", "X", "y", "z" give "x" and "y".
            System.Collections.Generic.List<string> names = (owners ?? new string[0]).Where((string t) => !string.IsNullOrWhiteSpace(t)).Select(StripPrefix).Distinct(System.StringComparer.CurrentCultureIgnoreCase).Take(2).ToList();
            string title = StringTable.LoadString405() + FormatNumber(count) + StringTable.LoadString104();
            if (names.Count > 0)
            {
                title = title + StringTable.LoadString131() + string.Join(StringTable.LoadString325(), names);
            }
            return title + StringTable.LoadString404();
        }

        /// <summary>
        /// Removes at most one of two prefixes, tested in order and ignoring case; the name is
        /// trimmed before the test but not again after removal.
        /// </summary>
        private static string StripPrefix(string name)
        {
            string trimmed = name.Trim();
            foreach (string prefix in new string[]
            {
                StringTable.LoadString406(),
                StringTable.LoadString407()
            })
            {
                if (trimmed.StartsWith(prefix, System.StringComparison.OrdinalIgnoreCase))
                {
                    return trimmed.Substring(prefix.Length);
                }
            }
            return trimmed;
        }

        /// <summary>
        /// Quotes at most the first three names and, when there are more, appends the number left
        /// over, so five names show three plus 2. One name and several names get different wrapping
        /// texts, and one closing text is always appended.
        /// </summary>
        public static string DescribeNames(System.Collections.Generic.IList<string> names)
        {
            if (names == null || names.Count == 0)
            {
                return null;
            }
            System.Collections.Generic.List<string> shown = (from t in names.Take(3)
                                                             select StringTable.LoadString138() + t + StringTable.LoadString146()).ToList();
            string text = string.Join(StringTable.LoadString133(), shown);
            if (names.Count > shown.Count)
            {
                text = text + StringTable.LoadString285() + FormatNumber(names.Count - shown.Count);
            }
            return ((names.Count == 1 ? StringTable.LoadString410() + text + StringTable.LoadString411() : StringTable.LoadString408() + text + StringTable.LoadString409()) ?? string.Empty) + StringTable.LoadString412();
        }
    }
}

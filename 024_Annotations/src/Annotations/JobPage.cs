using System;
using System.Collections.Generic;
using System.Linq;
using App.Resources;
using Autodesk.Revit.DB;

namespace Annotations
{
    /// <summary>
    /// Stateless entry points for the four scan modes. Each Gather method builds a fresh
    /// ScanResult, and the public Check methods re-test a single element against the mirrored or
    /// no-mark rule the same way the full scans do. Revit API reads are wrapped in try blocks, so
    /// one element that cannot be read is skipped and the scan goes on.
    /// </summary>
    public static class IssueScanner
    {
        /// <summary>
        /// Scans the model for the chosen content and returns a prepared snapshot.
        /// </summary>
        public static ScanResult ScanByMode(Document doc, MarkStyle kind, string markerParameter = null)
        {
            // Any kind other than the three named cases is treated as Warnings. That branch
            // returns straight away, so its ClosedWorksets list stays empty; only the other three
            // modes reach the workset lookup.
            ScanResult result;
            switch (kind)
            {
                case MarkStyle.Duplicates:
                    result = GatherDuplicates(doc);
                    break;
                case MarkStyle.Mirrored:
                    result = GatherMirrored(doc);
                    break;
                case MarkStyle.NoMark:
                    result = GatherNoMark(doc, markerParameter);
                    break;
                default:
                    return GatherWarnings(doc);
            }
            result.ClosedWorksets = GetClosedWorksets(doc);
            return result;
        }

        /// <summary>
        /// User worksets that are not open, sorted by name.
        /// </summary>
        public static List<string> GetClosedWorksets(Document doc)
        {
            var names = new List<string>();
            // The empty catch swallows API failures. The caller then gets whatever names were
            // collected before the failure, possibly none, still sorted.
            try
            {
                // A document that is not workshared has no user worksets to report, so it gives an
                // empty list.
                if (doc == null || !doc.IsWorkshared) return names;
                foreach (var ws in new FilteredWorksetCollector(doc).OfKind(WorksetKind.UserWorkset).ToWorksets())
                    if (!ws.IsOpen) names.Add(ws.Name);
            }
            catch
            {
            }
            names.Sort(StringComparer.CurrentCultureIgnoreCase);
            return names;
        }

        /// <summary>
        /// Raw failure messages with their flagged elements, grouped by message text.
        /// Additional elements are kept alongside the failing ones.
        /// </summary>
        private static ScanResult GatherWarnings(Document doc)
        {
            // Scanned counts warning messages, not elements. Each warning becomes its own row;
            // warnings with the same text share the Group label but are not merged.
            var result = new ScanResult { Kind = MarkStyle.Warnings };
            if (doc == null) return result;
            IList<FailureMessage> warnings;
            try { warnings = doc.GetWarnings(); }
            catch { return result; }
            if (warnings == null) return result;
            result.Scanned = warnings.Count;

            // Grouping by text puts warnings with equal messages next to each other. Blank or
            // unreadable texts all map to the same fallback string, so they form one group.
            foreach (var group in warnings.GroupBy(w => MessageText(w)))
            {
                foreach (var warning in group)
                {
                    var ids = new List<ElementId>();
                    // The two reads are guarded separately, so a failure reading the additional
                    // elements still keeps the failing ones.
                    try { ids.AddRange(warning.GetFailingElements()); } catch { }
                    try { ids.AddRange(warning.GetAdditionalElements()); } catch { }
                    // Drops null and invalid ids and collapses an element listed as both failing
                    // and additional, so it is counted once per warning.
                    ids = ids.Where(id => id != null && id != ElementId.InvalidElementId).Distinct().ToList();

                    result.Issues.Add(new Issue
                    {
                        Group = group.Key,
                        Title = ElementsTitle(doc, ids),
                        Category = CategoryOfFirst(doc, ids.FirstOrDefault()),
                        Detail = ElementsDetail(doc, ids),
                        Ids = ids
                    });
                    // An element named by several warnings is counted once for each of them, so
                    // ElementCount can exceed the number of distinct elements.
                    result.ElementCount += ids.Count;
                }
            }
            return result;
        }

        private static string MessageText(FailureMessage warning)
        {
            try
            {
                var text = warning.GetDescriptionText();
                // Surrounding whitespace is trimmed, so texts that differ only in padding fall
                // into the same group.
                return string.IsNullOrWhiteSpace(text) ? ResourceStrings.GetString110() : text.Trim();
            }
            catch
            {
                return ResourceStrings.GetString110();
            }
        }

        private static string ElementsTitle(Document doc, List<ElementId> ids)
        {
            // Only the first two ids are named. Ids whose element no longer resolves are skipped
            // but still count toward the remainder.
            if (ids == null || ids.Count == 0) return ResourceStrings.GetString111();
            var parts = new List<string>();
            foreach (var id in ids.Take(2))
            {
                var element = doc.GetElement(id);
                if (element == null) continue;
                // The category prefix is added only when the element has a named category.
                var category = element.Category != null ? element.Category.Name : null;
                var name = NameOf(element);
                parts.Add(string.IsNullOrEmpty(category) ? name : category + ResourceStrings.GetString112() + name);
            }
            // Reached when neither of the first two ids resolves; the title then shows only a
            // prefix and the total id count.
            if (parts.Count == 0) return ResourceStrings.GetString113() + ids.Count;
            var title = string.Join(ResourceStrings.GetString114(), parts);
            // Example: five ids whose first two resolve give two names plus a remainder of 3; if
            // only one of the two resolves, the remainder is 4.
            if (ids.Count > parts.Count) title += ResourceStrings.GetString115() + (ids.Count - parts.Count);
            return title;
        }

        private static string ElementsDetail(Document doc, List<ElementId> ids)
        {
            if (ids == null || ids.Count == 0) return ResourceStrings.GetString111();
            var first = doc.GetElement(ids.FirstOrDefault());
            // The level shown is that of the first element only; a missing first element leaves
            // the level out.
            var level = first != null ? LevelName(doc, first) : null;
            // Up to four ids are listed as invariant digits. With six ids, four are shown and the
            // suffix reports the remaining 2.
            var shown = string.Join(ResourceStrings.GetString116(), ids.Take(4).Select(ToIdText));
            if (ids.Count > 4) shown += ResourceStrings.GetString117() + (ids.Count - 4);
            // The total count comes first, then the level when one was found, then the id list.
            var detail = ResourceStrings.GetString113() + ids.Count;
            if (!string.IsNullOrEmpty(level)) detail += ResourceStrings.GetString118() + level;
            return detail + ResourceStrings.GetString119() + shown;
        }

        /// <summary>
        /// Placed elements outside design options, grouped by their coincidence key.
        /// Every group of two or more members becomes one row.
        /// </summary>
        private static ScanResult GatherDuplicates(Document doc)
        {
            // Scanned counts only elements that passed the filters and produced a key. Grouping
            // uses the exact ordinal key text.
            var result = new ScanResult { Kind = MarkStyle.Duplicates };
            if (doc == null) return result;

            var groups = new Dictionary<string, List<Element>>(StringComparer.Ordinal);
            var shapes = new Dictionary<string, ShapeKinds>(StringComparer.Ordinal);
            foreach (Element el in new FilteredElementCollector(doc).WhereElementIsNotElementType())
            {
                if (!IsTakeoffObject(el)) continue;
                // Elements in a design option are skipped. If reading DesignOption throws, the
                // element is kept, as IsScannable also does.
                try { if (el.DesignOption != null) continue; } catch { } // belongs to an option variant

                ShapeKinds shape;
                var key = ElementInspector.GetElementKey(el, out shape);
                // A null key means the inspector gave no key for the element, so it joins no group
                // and is not counted.
                if (key == null) continue;

                result.Scanned++;
                List<Element> members;
                if (!groups.TryGetValue(key, out members))
                    groups[key] = members = new List<Element>();
                members.Add(el);
                // The shape is overwritten for each member, so a group records the shape reported
                // for its last member.
                shapes[key] = shape;
            }

            foreach (var pair in groups)
            {
                var members = pair.Value;
                // A key with a single element is not a duplicate and produces no row.
                if (members.Count < 2) continue;
                var row = new Issue
                {
                    Ids = members.Select(m => m.Id).ToList(),
                    Shape = shapes[pair.Key],
                    Key = pair.Key
                };
                // The labels and the removable count come from DuplicatePlanner.Plan, the same
                // planning used when the set is processed.
                Annotate(doc, row, members);
                result.Issues.Add(row);
                result.ElementCount += members.Count;
            }
            return result;
        }

        /// <summary>
        /// Fills the labels and the removal count of one duplicate row from its deletion plan.
        /// </summary>
        private static void Annotate(Document doc, Issue row, List<Element> members)
        {
            // Each member is summarised into an ElementInfo for the planner. ResolveIssueElements
            // also calls this method, so it works only from the row's stored Shape and Key, not
            // from the scan's dictionaries.
            var evidence = members.Select(m => ElementInspector.Summarize(doc, m)).ToList();
            ItemOutcome verdict = DuplicatePlanner.Plan(row.Shape, row.Key, evidence);

            // With an empty member list, first is null and the row falls back to the resource
            // labels for category and name.
            var first = members.FirstOrDefault();
            var category = first != null && first.Category != null ? first.Category.Name : ResourceStrings.GetString120();
            row.Group = category;
            row.Category = category;
            row.Title = NameOf(first);
            row.Detail = MessageFormatter.FormatItemStatus(members.Count, first != null ? LevelName(doc, first) : null, verdict);
            // RemovableCount is zero when the plan sends the set to a manual pass or finds fewer
            // than two matching members, because Delete stays empty in both cases.
            row.RemovableCount = verdict.Delete.Count;
        }

        /// <summary>
        /// Family instances whose mirrored flag is set.
        /// </summary>
        private static ScanResult GatherMirrored(Document doc)
        {
            // Unlike the other modes, every family instance counts toward Scanned, with no takeoff
            // or design-option filter.
            var result = new ScanResult { Kind = MarkStyle.Mirrored };
            if (doc == null) return result;

            foreach (FamilyInstance inst in new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>())
            {
                result.Scanned++;
                var issue = CheckMirroredInstance(doc, inst);
                if (issue != null)
                {
                    result.Issues.Add(issue);
                    result.ElementCount++;
                }
            }
            return result;
        }

        /// <summary>
        /// One subject's diagnosis for the mirrored check, or null when it is not mirrored.
        /// </summary>
        public static Issue CheckMirroredInstance(Document doc, FamilyInstance inst)
        {
            if (doc == null || inst == null) return null;
            bool mirrored;
            // An invalid instance, or one whose flag cannot be read, is treated as not mirrored
            // and gives no row.
            try { mirrored = inst.IsValidObject && inst.Mirrored; }
            catch { return null; }
            if (!mirrored) return null;

            // An instance without a category is grouped under the fallback category label.
            var category = inst.Category != null ? inst.Category.Name : ResourceStrings.GetString120();
            return new Issue
            {
                Group = category,
                Category = category,
                Title = NameOf(inst),
                Detail = LevelName(doc, inst) + ResourceStrings.GetString119() + ToIdText(inst.Id),
                Ids = new List<ElementId> { inst.Id }
            };
        }

        /// <summary>
        /// Placed elements whose marker parameter is empty.
        /// </summary>
        private static ScanResult GatherNoMark(Document doc, string markerParameter)
        {
            // Scanned counts only elements that carry the marker as a text parameter, so elements
            // without it do not inflate the total.
            var result = new ScanResult { Kind = MarkStyle.NoMark };
            if (doc == null) return result;

            foreach (Element el in new FilteredElementCollector(doc).WhereElementIsNotElementType())
            {
                bool declared;
                var issue = CheckNoMarkElement(doc, el, markerParameter, out declared);
                if (declared) result.Scanned++;
                if (issue != null)
                {
                    result.Issues.Add(issue);
                    result.ElementCount++;
                }
            }
            return result;
        }

        /// <summary>
        /// One subject's diagnosis for the no-mark check. The declared flag tells the caller
        /// whether the subject carries the marker as a text parameter at all.
        /// </summary>
        public static Issue CheckNoMarkElement(Document doc, Element el, string markerParameter, out bool declared)
        {
            // Set before any early return, so every exit leaves declared with a defined value.
            declared = false;
            if (doc == null || el == null || el is ElementType) return null;
            try { if (!el.IsValidObject) return null; } catch { return null; }
            // Element types, invalid elements and non-takeoff elements all return before any
            // parameter is read, leaving declared false.
            if (!IsTakeoffObject(el)) return null;

            // A null or blank marker name selects the built-in DOOR_NUMBER parameter. Otherwise
            // the parameter is looked up by name on the element.
            var explicitName = !string.IsNullOrWhiteSpace(markerParameter);
            Parameter param;
            try
            {
                param = explicitName
                    ? el.LookupParameter(markerParameter)
                    : el.get_Parameter(BuiltInParameter.DOOR_NUMBER);
            }
            catch { return null; }
            // A missing parameter, or one not stored as text, leaves declared false, so the
            // element is neither counted nor reported.
            if (param == null || param.StorageType != StorageType.String) return null;

            declared = true;
            // A whitespace-only value counts as empty. So does a value that cannot be read, since
            // GetString then returns null; both cases are reported.
            if (!string.IsNullOrWhiteSpace(GetString(param))) return null;

            var category = el.Category != null ? el.Category.Name : ResourceStrings.GetString120();
            return new Issue
            {
                Group = category,
                Category = category,
                Title = NameOf(el),
                Detail = LevelName(doc, el) + ResourceStrings.GetString119() + ToIdText(el.Id),
                Ids = new List<ElementId> { el.Id }
            };
        }

        /// <summary>
        /// Re-reads the row's elements from the model and recomputes its duplicate labels.
        /// </summary>
        public static void ResolveIssueElements(Document doc, Issue issue)
        {
            // Ids whose element is gone or invalid are dropped from the member list, but issue.Ids
            // itself is not changed. Only the labels and RemovableCount are recomputed.
            if (doc == null || issue == null) return;
            var members = new List<Element>();
            foreach (var id in issue.Ids)
            {
                try
                {
                    var element = doc.GetElement(id) as Element;
                    if (element != null && element.IsValidObject) members.Add(element);
                }
                catch
                {
                }
            }
            // Members whose key no longer matches the row's stored Key go to the plan's Moved list
            // and so drop out of the removable count.
            Annotate(doc, issue, members);
        }

        /// <summary>
        /// A placed model element that does not belong to a design option.
        /// </summary>
        public static bool IsScannable(Element el)
        {
            // Applies the same element test as the duplicate scan, so one element can be checked
            // without a full scan.
            if (el == null || el is ElementType) return false;
            if (!IsTakeoffObject(el)) return false;
            try
            {
                return el.DesignOption == null;
            }
            catch
            {
                // A design option that cannot be read is treated as none, matching
                // GatherDuplicates.
                return true;
            }
        }

        /// <summary>
        /// Names of the bound parameters that pass the definition filter.
        /// </summary>
        public static List<string> GetSharedParameterNames(Document doc)
        {
            var names = new List<string>();
            if (doc == null) return names;
            try
            {
                // Walks the definitions bound in the document. A failure part-way keeps the names
                // already gathered, which are returned in iteration order, unsorted.
                var iterator = doc.ParameterBindings.ForwardIterator();
                while (iterator.MoveNext())
                {
                    var def = iterator.Key;
                    // Definitions with a blank name are left out even if DefinitionFilter accepts
                    // them.
                    if (def != null && !string.IsNullOrWhiteSpace(def.Name) && DefinitionFilter.IsEligible(def))
                        names.Add(def.Name);
                }
            }
            catch { }
            return names;
        }

        /// <summary>
        /// Text parameters found on placed model elements, one element per type key,
        /// sorted by name.
        /// </summary>
        public static List<string> GetParameterNames(Document doc)
        {
            // The set ignores letter case, so names that differ only in case appear once, sorted
            // by the current culture.
            var observedNames = new SortedSet<string>(StringComparer.CurrentCultureIgnoreCase);
            if (doc == null) return new List<string>();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (Element el in new FilteredElementCollector(doc).WhereElementIsNotElementType())
            {
                // Only the first takeoff element met for each type key is read. seen.Add returns
                // false for a repeated key, which skips the element.
                if (!IsTakeoffObject(el) || !seen.Add(ElementInspector.GetTypeKey(el))) continue;
                try
                {
                    foreach (Parameter p in el.Parameters)
                    {
                        // Only text parameters that have a definition are collected.
                        if (p == null || p.StorageType != StorageType.String ||
                            p.Definition == null) continue;
                        var n = p.Definition.Name;
                        if (!string.IsNullOrWhiteSpace(n)) observedNames.Add(n);
                    }
                }
                catch { }
            }
            return observedNames.ToList();
        }

        /// <summary>
        /// A placed element whose category is a model category. Tags are left out.
        /// </summary>
        private static bool IsTakeoffObject(Element el)
        {
            // Tests run in order: model category, then not a tag category, then placement. An
            // element whose category cannot be read is excluded.
            Category category;
            try
            {
                category = el.Category;
            }
            catch { return false; }
            if (category == null) return false;
            if (category.CategoryType != CategoryType.Model) return false;
            try
            {
                if (category.IsTagCategory) return false;
            }
            catch { }
            try
            {
                // An element with a location counts as placed. Otherwise it needs a bounding box,
                // asked for with a null view.
                if (el.Location != null) return true;
            }
            catch { }
            try
            {
                return el.get_BoundingBox(null) != null;
            }
            catch { return false; }
        }

        private static string NameOf(Element el)
        {
            // Gives category, separator and name when both are known, the category alone when the
            // name is empty, and the fallback label when neither is known.
            if (el == null) return ResourceStrings.GetString121();
            string name;
            try
            {
                name = el.Name;
            }
            catch { name = null; }
            var category = el.Category != null ? el.Category.Name : null;
            if (string.IsNullOrEmpty(name)) return category ?? ResourceStrings.GetString121();
            if (!string.IsNullOrEmpty(category)) return category + ResourceStrings.GetString112() + name;
            return name;
        }

        private static string CategoryOfFirst(Document doc, ElementId id)
        {
            // Null or invalid ids, unresolved elements and elements without a category all give
            // the same fallback label.
            if (doc == null || id == null || id == ElementId.InvalidElementId) return ResourceStrings.GetString120();
            try
            {
                var element = doc.GetElement(id);
                return element != null && element.Category != null ? element.Category.Name : ResourceStrings.GetString120();
            }
            catch { return ResourceStrings.GetString120(); }
        }

        private static string LevelName(Document doc, Element el)
        {
            try
            {
                // No level, a level id that does not resolve to a Level, or a read failure all
                // give the fallback resource string.
                var levelId = el.LevelId;
                if (levelId != null && levelId != ElementId.InvalidElementId)
                {
                    var level = doc.GetElement(levelId) as Level;
                    if (level != null) return level.Name;
                }
            }
            catch { }
            return ResourceStrings.GetString122();
        }

        private static string GetString(Parameter param)
        {
            try
            {
                // A read failure returns null, which the no-mark check treats as an empty value.
                return param.AsString();
            }
            catch { return null; }
        }

        public static string ToIdText(ElementId id)
        {
            // A null id gives an empty string. Invariant culture keeps the digits free of
            // locale-specific formatting.
            if (id == null) return string.Empty;
            return id.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Labels of one scan mode.
    /// </summary>
    public class ScanModeInfo
    {
        /// <summary>
        /// Kind ties an entry of All to its scan mode; the other fields are display strings taken
        /// from resources.
        /// </summary>
        public MarkStyle Kind;
        public string ButtonText;
        public string Title;
        public string ToolTip;
        public string LongDescription;
        public string EmptyText;

        /// <summary>
        /// One entry per mode, with Warnings first.
        /// </summary>
        public static readonly ScanModeInfo[] All =
        {
            new ScanModeInfo { Kind = MarkStyle.Warnings, ButtonText = ResourceStrings.GetString123(), Title = ResourceStrings.GetString124(),
                ToolTip = ResourceStrings.GetString125(), LongDescription = ResourceStrings.GetString126(),
                EmptyText = ResourceStrings.GetString127() },
            new ScanModeInfo { Kind = MarkStyle.Duplicates, ButtonText = ResourceStrings.GetString128(), Title = ResourceStrings.GetString129(),
                ToolTip = ResourceStrings.GetString130(), LongDescription = ResourceStrings.GetString131(),
                EmptyText = ResourceStrings.GetString132() },
            new ScanModeInfo { Kind = MarkStyle.Mirrored,   ButtonText = ResourceStrings.GetString133(), Title = ResourceStrings.GetString134(),
                ToolTip = ResourceStrings.GetString135(), LongDescription = ResourceStrings.GetString136(),
                EmptyText = ResourceStrings.GetString137() },
            new ScanModeInfo { Kind = MarkStyle.NoMark,      ButtonText = ResourceStrings.GetString138(), Title = ResourceStrings.GetString139(),
                ToolTip = ResourceStrings.GetString140(), LongDescription = ResourceStrings.GetString141(),
                EmptyText = ResourceStrings.GetString142() },
        };

        public static ScanModeInfo FromMode(MarkStyle kind)
        {
            foreach (var row in All) if (row.Kind == kind) return row;
            // An unmatched kind falls back to the first entry, the Warnings labels.
            return All[0];
        }
    }

    /// <summary>
    /// One line of a scan result.
    /// </summary>
    public class Issue
    {
        /// <summary>
        /// Ids is never null on a new row. RemovableCount, Shape and Key are filled only by the
        /// duplicate scan, and ResolveIssueElements relies on Shape and Key staying with the row.
        /// </summary>
        public List<ElementId> Ids = new List<ElementId>();
        public string Title;
        public string Detail;
        public string Group;
        public string Category;
        public int RemovableCount;
        public ShapeKinds Shape;
        public string Key;
    }

    /// <summary>
    /// Result of one scan.
    /// </summary>
    public class ScanResult
    {
        /// <summary>
        /// ElementCount sums the element ids across rows. Scanned counts what the mode examined:
        /// warnings, keyed elements, family instances, or elements carrying the marker.
        /// </summary>
        public MarkStyle Kind;
        public int ElementCount;
        public int Scanned;
        public List<Issue> Issues = new List<Issue>();
        /// <summary>
        /// Filled only by ScanByMode, and only for the duplicate, mirrored and no-mark modes.
        /// </summary>
        public List<string> ClosedWorksets = new List<string>();
    }

    /// <summary>
    /// Report phrasing of the memorised dimensions.
    /// </summary>
    public static class TextFormat
    {
        public static string BuildKey(string category, string type, string width, string thickness, string height, string hand = null)
        {
            // Category and type are both required; without either, no key is produced. Null
            // dimensions become empty text, and the hand part is added only when hand is
            // non-empty.
            if (string.IsNullOrEmpty(category) || string.IsNullOrEmpty(type)) return null;
            return category + ResourceStrings.GetString20() + type +
                   ResourceStrings.GetString143() + (width ?? string.Empty) +
                   ResourceStrings.GetString92() + (thickness ?? string.Empty) +
                   ResourceStrings.GetString144() + (height ?? string.Empty) +
                   (string.IsNullOrEmpty(hand) ? string.Empty : ResourceStrings.GetString145() + hand);
        }

        public static string RoundToStep(double feet, double factor)
        {
            if (factor <= 0 || double.IsNaN(feet) || double.IsInfinity(feet)) return ResourceStrings.GetString146();
            // Divides feet by factor and rounds with the default to-even rule, so 2.5 gives 2 and
            // 3.5 gives 4. Adding 0.0 turns a negative zero, as from -0.2, into 0, so "-0" is
            // never printed. A non-positive factor, NaN or infinity gives the fallback string.
            return (Math.Round(feet / factor) + 0.0).ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        public static string FormatDimensions(double x, double y, double z, double factor)
        {
            // Each of the three values is rounded separately with the same factor. They are joined
            // by the same separator and enclosed in the prefix and suffix strings.
            return ResourceStrings.GetString147() + RoundToStep(x, factor) + ResourceStrings.GetString52() +
                   RoundToStep(y, factor) + ResourceStrings.GetString52() + RoundToStep(z, factor) + ResourceStrings.GetString148();
        }
    }

    /// <summary>
    /// One instance considered for the mark step.
    /// </summary>
    public sealed class ElementInfo
    {
        /// <summary>
        /// Id is the raw element id value. Key must equal the set key for the member to join the
        /// plan, Signature is compared across members, and Holds, Dependents and Pinned decide
        /// which member is kept.
        /// </summary>
        public long Id;
        public string Key;
        public string Signature;
        public int Dependents;
        public int Holds;
        public bool Pinned;
        /// <summary>
        /// A non-empty Blocker sends the whole set to a manual pass.
        /// </summary>
        public string Blocker;
    }

    /// <summary>
    /// What the mark step will delete from one duplicate set and what it refuses, with reasons.
    /// </summary>
    public sealed class ItemOutcome
    {
        /// <summary>
        /// Stays -1 when no keeper is chosen, which happens when fewer than two members match the
        /// key.
        /// </summary>
        public long Keep = -1;
        public List<long> Delete = new List<long>();
        /// <summary>
        /// Each spared id is paired with the reason it was not deleted.
        /// </summary>
        public List<KeyValuePair<long, string>> Spared = new List<KeyValuePair<long, string>>();
        /// <summary>
        /// Ids of members whose key no longer matches the set key.
        /// </summary>
        public List<long> Moved = new List<long>();
        public string ManualReason;
    }

    /// <summary>
    /// Keep election and removal policy for the duplicate mark step.
    /// </summary>
    public static class DuplicatePlanner
    {
        public const string ByBox = "сравнение по габариту, контуры могут различаться";
        public const string Different = "копии различаются поворотом, формой или основой";
        public const string HoldsOthers = "на нём стоят другие элементы";

        /// <summary>
        /// Splits one set into keeper, removals and spared members, and names why the set
        /// is left to a manual pass when it was matched by bounding box, a member reports a
        /// blocker, or the members' signatures differ.
        /// </summary>
        public static ItemOutcome Plan(ShapeKinds shape, string key, IList<ElementInfo> items)
        {
            // A null items list gives this plan unchanged: Keep is -1 and all lists are empty.
            var plan = new ItemOutcome();
            if (items == null) return plan;

            var members = new List<ElementInfo>();
            foreach (var m in items)
            {
                if (m == null) continue;
                // With a null key, every member goes to Moved, so no keeper is chosen.
                if (key != null && m.Key == key) members.Add(m);
                else plan.Moved.Add(m.Id);
            }
            // Fewer than two matching members is no longer a duplicate set. The plan keeps Keep at
            // -1 and deletes nothing.
            if (members.Count < 2) return plan;

            // Prefer the member that holds other content, then the one with more dependents,
            // then a pinned one; remaining ties keep the input order.
            var ordered = members
                .Select((m, i) => new { member = m, index = i })
                .OrderByDescending(a => a.member.Holds)
                .ThenByDescending(a => a.member.Dependents)
                .ThenByDescending(a => a.member.Pinned)
                .ThenBy(a => a.index)
                .Select(a => a.member)
                .ToList();

            // Example: A with Holds 0 and Dependents 3, and B with Holds 1 and Dependents 0, elect
            // B, because Holds is compared first. When all values are equal, the earlier input
            // member wins.
            plan.Keep = ordered[0].Id;

            // A bounding-box match always goes to a manual pass, whatever the blockers or
            // signatures.
            if (shape == ShapeKinds.Box)
            {
                plan.ManualReason = ResourceStrings.GetString149();
            }
            else
            {
                // The first non-empty blocker in input order becomes the reason, ahead of any
                // signature check.
                var blocker = members.Select(m => m.Blocker).FirstOrDefault(b => !string.IsNullOrEmpty(b));
                if (blocker != null)
                    plan.ManualReason = blocker;
                else if (members.Select(m => m.Signature ?? string.Empty).Distinct(StringComparer.Ordinal).Count() > 1)
                    plan.ManualReason = ResourceStrings.GetString150();
            }
            // A null signature is compared as empty text. When a manual reason is set, Keep is
            // still filled but Delete and Spared stay empty.
            if (plan.ManualReason != null) return plan;

            foreach (var m in ordered.Skip(1))
            {
                // The keeper has the highest Holds, but any other member that also holds content
                // is spared with a reason instead of deleted. Every remaining member is deleted.
                if (m.Holds > 0) plan.Spared.Add(new KeyValuePair<long, string>(m.Id, ResourceStrings.GetString151()));
                else plan.Delete.Add(m.Id);
            }
            return plan;
        }

        /// <summary>
        /// How many instances a set no longer needs, counted by the same plan the mark step
        /// executes.
        /// </summary>
        public static int CountDeletions(ShapeKinds shape, string key, IList<ElementInfo> items)
        {
            // Uses Plan directly, so the count shown before a run equals what the run deletes for
            // the same evidence.
            var plan = Plan(shape, key, items);
            return plan.Delete.Count;
        }

    }

    /// <summary>
    /// Outcome of a mark or erase run, ready for the report line.
    /// </summary>
    public sealed class CheckReport
    {
        /// <summary>
        /// Counters for one mark or erase run. Deleted does not affect Plain.
        /// </summary>
        public int Deleted;
        public int Related;
        public int Spared;
        public int Moved;
        public int Manual;
        public List<KeyValuePair<long, string>> Busy = new List<KeyValuePair<long, string>>();
        public List<string> Failures = new List<string>();

        /// <summary>
        /// True only when the run did nothing beyond plain deletions: no related, spared, moved or
        /// manual items, no busy elements and no failures.
        /// </summary>
        public bool Plain { get { return Related == 0 && Spared == 0 && Moved == 0 && Manual == 0 && Busy.Count == 0 && Failures.Count == 0; } }
    }
}

/*
 * Reads a Revit document to drive a parameter-editing grid. It gathers elements by scope, lists
 * the parameters found on them, summarises their values and builds preview rows (ChangeRow) for
 * copying, find-and-replace and elevation-based numbering. The public methods never write to the
 * model; the only Set calls are in the private WriteParameter. Some work runs in two stages, each
 * needing the first call's result: BuildParameterSnapshot then SummarizeParameters,
 * CollectTextValues then ReplaceText, and BuildElevationBands then BuildNumberingChanges. Most
 * Revit calls sit inside catch blocks, so a failure gives an empty or partial result instead of an
 * exception.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Strings;

namespace ParamsCore
{
    // Shared helpers for the parameter-management grid: gathering candidate elements by scope,
    // discovering the parameters present on them, and reading a parameter's value and storage.
    public static class ElementParameterTools
    {
        public const string ViewNotCollected = "На этом виде элементы модели не собираются: откройте план, разрез или 3D-вид.";

        private const string IntegerKind = "int";

        // Upper bound on how many target values the copy plan reads (elements times parameters).
        public const int CopyPreviewCap = 3000;

        // Gathers the elements a parameter dialog acts on, dispatching on the selected scope:
        // the live Revit selection for Selection, or the model elements carrying the chosen
        // category - optionally limited to the active view - for a category scope.  When that
        // view cannot show model elements (schedule/sheet) the category scope yields none and
        // emptyReason says so.  emptyReason stays null whenever elements were found, so the
        // caller only shows it when the list is actually empty.
        public static List<Element> CollectElements(UIDocument uidoc, SelectionSource scope, ElementId categoryId)
        {
            // Convenience overload for callers that don't need to know why the list is empty; the
            // reason is read and discarded.
            string reason;
            return CollectElements(uidoc, scope, categoryId, out reason);
        }

        public static List<Element> CollectElements(UIDocument uidoc, SelectionSource scope, ElementId categoryId, out string emptyReason)
        {
            // emptyReason is assigned first so every early return leaves it null unless a later
            // branch sets it.
            emptyReason = null;
            List<Element> found = new List<Element>();
            if (uidoc == null || uidoc.Document == null)
            {
                return found;
            }
            Document rvtDoc = uidoc.Document;

            if (scope == SelectionSource.Selection)
            {
                ICollection<ElementId> selected;
                try
                {
                    // Reading the selection can throw, for example when no UI document is active;
                    // that case is treated as an empty selection, not an error.
                    selected = uidoc.Selection.GetElementIds();
                }
                catch
                {
                    return found;
                }
                foreach (ElementId eid in selected)
                {
                    Element el = rvtDoc.GetElement(eid);
                    // Ids that no longer resolve to an element are skipped, so the result can be
                    // shorter than the selection.
                    if (el != null) found.Add(el);
                }
                return found;
            }

            // Category scope without a category selects nothing.
            if (categoryId == null || categoryId == ElementId.InvalidElementId)
            {
                return found;
            }
            View activeView = null;
            try
            {
                FilteredElementCollector col;
                if (scope == SelectionSource.CategoryOnView)
                {
                    // activeView is only set in the on-view branch, so the sheet/schedule check
                    // further down can only fire for that scope.
                    activeView = rvtDoc.ActiveView;
                    if (activeView == null)
                    {
                        emptyReason = StringPool.GetString134();
                        return found;
                    }
                    // The view-scoped collector limits results to elements visible in that view;
                    // the other branch searches the whole document.
                    col = new FilteredElementCollector(rvtDoc, activeView.Id);
                }
                else
                {
                    col = new FilteredElementCollector(rvtDoc);
                }
                // WhereElementIsNotElementType keeps instances only, so family and system types of
                // the category never show up as targets.
                found.AddRange(col.OfCategoryId(categoryId).WhereElementIsNotElementType());
            }
            catch
            {
                // A collector that throws for the active view is reported with the same message as
                // a view that cannot show model elements; the whole-model scope fails silently
                // with an empty list.
                if (scope == SelectionSource.CategoryOnView)
                {
                    emptyReason = StringPool.GetString134();
                }
                return found;
            }
            // A sheet or schedule can give a valid collector that simply finds no model elements;
            // the message is attached only when the list also came back empty.
            if (found.Count == 0 && (activeView is ViewSheet || activeView is TableView))
            {
                emptyReason = StringPool.GetString134();
            }
            return found;
        }

        // Gathers the document's model categories for the category picker, one per distinct
        // name, sorted alphabetically (culture) for a stable, findable order.
        public static List<Category> GetCategories(Document doc)
        {
            List<Category> modelCategories = new List<Category>();
            if (doc == null)
            {
                return modelCategories;
            }
            try
            {
                // Name uniqueness is checked ordinally, and the first category seen with a given
                // name is the one kept.
                HashSet<string> seenNames = new HashSet<string>(StringComparer.Ordinal);
                foreach (Category category in doc.Settings.Categories)
                {
                    if (category == null) continue;
                    // Annotation and analytical categories are left out, so the picker offers
                    // model categories only.
                    if (category.CategoryType != CategoryType.Model) continue;
                    if (seenNames.Add(category.Name)) modelCategories.Add(category);
                }
            }
            catch
            {
                // A category set that threw while enumerating yields whatever was collected, if anything.
            }
            // The ordinal de-duplication above and this culture-aware sort use different
            // comparers, so two names that differ only in ways the culture ignores are both kept.
            return modelCategories
                .OrderBy(c => c.Name, StringComparer.CurrentCulture)
                .ToList();
        }

        // Gathers the parameters present on at least one of the elements, one entry per distinct
        // definition name, restricted to the given storage types when any are specified.  Each
        // entry counts its occurrences and is writable when any occurrence is writable.  Sorted
        // by name for a stable picker.
        public static List<ParamRow> GatherParameters(IList<Element> elements, params StorageType[] storages)
        {
            // Public entry without a predicate: only the storage-type restriction applies. Passing
            // no storages accepts every storage type.
            return GatherParameters(elements, null, storages);
        }

        /// <summary>
        /// Decides whether a parameter can take a generated number. Text parameters qualify
        /// outright. Double parameters qualify only when their spec is the plain Number spec.
        /// Integer parameters qualify when ParameterSpecHelper.b accepts their definition.
        /// ElementId and any other storage are rejected.
        /// </summary>
        public static bool IsNumericParameter(Parameter p)
        {
            if (p == null || p.Definition == null) return false;
            if (p.StorageType == StorageType.String) return true;
            if (p.StorageType == StorageType.Double) return IsNumberSpec(p.Definition);
            return p.StorageType == StorageType.Integer && OptionItem.ParameterSpecHelper.b(p.Definition);
        }

        // True when a definition's spec is a plain number.
        private static bool IsNumberSpec(Definition def)
        {
            ForgeTypeId spec = OptionItem.ParameterSpecHelper.A(def);
            // The spec's TypeId is compared ordinally with SpecTypeId.Number, so length, area and
            // other measured doubles don't count as numbers here.
            return spec != null && string.Equals(spec.TypeId, SpecTypeId.Number.TypeId, StringComparison.Ordinal);
        }

        private static List<ParamRow> GatherParameters(IList<Element> elements, Func<Parameter, bool> filter, params StorageType[] storages)
        {
            // Keys use the current-culture comparer, so names equal under the user's culture merge
            // into one row and count together.
            Dictionary<string, ParamRow> entries = new Dictionary<string, ParamRow>(StringComparer.CurrentCulture);
            if (elements == null)
            {
                return new List<ParamRow>();
            }

            foreach (Element el in elements)
            {
                IList<Parameter> ordered;
                try
                {
                    // Elements whose parameter list can't be read are skipped whole, and gathering
                    // carries on with the next element.
                    ordered = el.GetOrderedParameters();
                }
                catch
                {
                    continue;
                }
                foreach (Parameter p in ordered)
                {
                    if (p == null || p.Definition == null) continue;
                    if (storages.Length > 0 && !storages.Contains(p.StorageType)) continue;
                    if (filter != null && !filter(p)) continue;
                    string name = p.Definition.Name;
                    if (string.IsNullOrEmpty(name)) continue;
                    ParamRow entry;
                    if (!entries.TryGetValue(name, out entry))
                    {
                        // The first occurrence fixes the row's storage type; a later same-named
                        // parameter of another storage still adds to Count but doesn't change
                        // Storage.
                        entry = new ParamRow { Name = name, Storage = p.StorageType, ReadOnly = p.IsReadOnly };
                        entries[name] = entry;
                    }
                    // Count is per occurrence, not per element, so an element with two same-named
                    // parameters adds two. Example: three walls each carrying the name once gives
                    // Count 3.
                    entry.Count++;
                    // A read-only copy never makes a parameter read-only overall - some other
                    // candidate may carry the editable one - so the flag only ever widens to writable.
                    if (!p.IsReadOnly) entry.ReadOnly = false;
                }
            }

            return entries.Values
                .OrderBy(e => e.Name, StringComparer.CurrentCulture)
                .ToList();
        }

        // Resolves a named parameter on an element by display name, or null when absent.
        public static Parameter FindParameter(Element e, string name)
        {
            if (e == null || string.IsNullOrEmpty(name))
            {
                return null;
            }
            try
            {
                IList<Parameter> list = e.GetParameters(name);
                // GetParameters can return several parameters with the same name; the first one in
                // the returned list is the one edited or read.
                return (list != null && list.Count > 0) ? list[0] : null;
            }
            catch
            {
                return null;
            }
        }

        // Summary rows for the elements' parameters, formatted with the default number format.
        public static List<ParameterSummaryRow> SummarizeParameters(Document doc, IList<Element> elements)
        {
            // Snapshot and formatting done in one pass, with default NumberFormat settings.
            return SummarizeParameters(doc, BuildParameterSnapshot(doc, elements), new NumberFormat());
        }

        // Walks the elements' parameters without formatting any values: numeric totals are
        // keyed by spec, text values are counted.  A parameter with no value counts nowhere.
        public static ParameterSnapshot BuildParameterSnapshot(Document doc, IList<Element> elements)
        {
            ParameterSnapshot result = new ParameterSnapshot();
            // An empty or missing input gives an empty snapshot (no entries, no types), not null.
            if (doc == null || elements == null || elements.Count == 0)
            {
                return result;
            }
            ValueAggregator acc = new ValueAggregator();
            foreach (Element el in elements)
            {
                IList<Parameter> ordered;
                try
                {
                    ordered = el.GetOrderedParameters();
                }
                catch
                {
                    continue;
                }
                foreach (Parameter p in ordered)
                {
                    if (p == null || p.Definition == null) continue;
                    string name = p.Definition.Name;
                    if (string.IsNullOrEmpty(name)) continue;
                    try
                    {
                        // Unset values are skipped before their storage is checked, so an empty
                        // number never adds a zero to a total.
                        if (!p.HasValue) continue;
                        if (p.StorageType == StorageType.Double)
                        {
                            ForgeTypeId spec = OptionItem.ParameterSpecHelper.A(p.Definition);
                            // Doubles are grouped by spec TypeId so totals of different units
                            // never mix; a double with no spec goes under a separate pooled key,
                            // which SummarizeParameters later renders as a plain number.
                            string key = spec != null ? spec.TypeId : StringPool.GetString135();
                            // Types keeps only the first spec seen per key and only non-null
                            // specs, which lets SummarizeParameters find the spec again when it
                            // formats the total.
                            if (spec != null && !result.Types.ContainsKey(key)) result.Types[key] = spec;
                            acc.AddTotal(name, key, OptionItem.ParameterSpecHelper.C(p.Definition), p.AsDouble());
                        }
                        else if (p.StorageType == StorageType.Integer && OptionItem.ParameterSpecHelper.b(p.Definition))
                        {
                            // Qualifying integers all share one pooled kind key;
                            // SummarizeParameters checks for that same key to format them with
                            // NumberFormat, not with document units.
                            acc.AddTotal(name, StringPool.GetString136(), OptionItem.ParameterSpecHelper.C(p.Definition), p.AsInteger());
                        }
                        else if (p.StorageType == StorageType.String)
                        {
                            // Text values go to a per-value count, not a total; ElementId
                            // parameters and integers rejected by ParameterSpecHelper.b are
                            // ignored entirely.
                            acc.AddValueCount(name, OptionItem.ParameterSpecHelper.C(p.Definition), p.AsString());
                        }
                    }
                    catch
                    {
                        // A parameter whose value cannot be read contributes nothing rather than
                        // breaking the whole tally.
                    }
                }
            }
            result.Entries = acc.GetDisplayEntries();
            return result;
        }

        // Turns the raw aggregates into display rows - the only step that formats values.
        public static List<ParameterSummaryRow> SummarizeParameters(Document doc, ParameterSnapshot snapshot, NumberFormat opts)
        {
            List<ParameterSummaryRow> result = new List<ParameterSummaryRow>();
            if (doc == null || snapshot == null)
            {
                return result;
            }
            // A null NumberFormat falls back to defaults, so callers can leave it out.
            opts = opts ?? new NumberFormat();
            foreach (ValueSummary entry in snapshot.Entries)
            {
                string total;
                if (entry.IsText)
                {
                    // Text rows list their most frequent values, with 30 passed as the limit;
                    // Distinct below is taken from the same value collection.
                    total = ValueAggregator.JoinTopValues(entry.Values, 30);
                }
                else if (entry.Kind == StringPool.GetString136())
                {
                    // Integer totals skip unit formatting and use the NumberFormat rules directly.
                    total = opts.FormatValue(entry.Total);
                }
                else
                {
                    ForgeTypeId spec;
                    // A kind missing from Types (the no-spec double key) passes a null spec, which
                    // sends FormatNumber straight to its plain fallback.
                    total = FormatNumber(doc, snapshot.Types.TryGetValue(entry.Kind, out spec) ? spec : null, entry.Total, opts);
                }
                result.Add(new ParameterSummaryRow
                {
                    Name = entry.Display,
                    IsText = entry.IsText,
                    Count = entry.Count,
                    Distinct = entry.IsText ? entry.Values.Count : 0,
                    Total = total,
                });
            }
            return result;
        }

        private static string FormatNumber(Document doc, ForgeTypeId spec, double total, NumberFormat opts)
        {
            // The document formatters receive the total after scaling by opts.Factor; the plain
            // fallback at the end receives the unscaled total.
            double converted = total * opts.Factor;

            if (spec != null)
            {
                // Accuracy override: build FormatOptions from the document's normal options for
                // this spec, then overwrite the accuracy while keeping the unit and symbol.
                if (opts.Accuracy.HasValue)
                {
                    try
                    {
                        Units units = doc.GetUnits();
                        FormatOptions baseOpts = units.GetFormatOptions(spec);
                        // The new FormatOptions is built from the document's unit for the spec, so
                        // only the accuracy differs from what the project normally shows.
                        FormatOptions custom = new FormatOptions(baseOpts.GetUnitTypeId())
                        {
                            Accuracy = opts.Accuracy.Value
                        };
                        // Setting a symbol on a unit that cannot have one would throw, so the
                        // symbol is copied only when the base options allow it.
                        if (baseOpts.CanHaveSymbol())
                        {
                            custom.SetSymbolTypeId(baseOpts.GetSymbolTypeId());
                        }
                        FormatValueOptions fvo = new FormatValueOptions();
                        fvo.SetFormatOptions(custom);
                        // The false argument asks for display formatting rather than an editable
                        // string. Any exception here, including an accuracy the unit rejects,
                        // falls back to the unmodified document format.
                        return UnitFormatUtils.Format(units, spec, converted, false, fvo);
                    }
                    catch
                    {
                        // Fall through to the plain document formatter below.
                    }
                }

                try
                {
                    // Formats with the project's own units for the spec, with no accuracy
                    // override.
                    return UnitFormatUtils.Format(doc.GetUnits(), spec, converted, false);
                }
                catch
                {
                    // Fall through to the fallback rendering.
                }
            }

            // No usable spec - or a formatter that threw - degrades to the plain number.
            return opts.FormatRaw(total);
        }

        // The human-readable rendering of a parameter's value, non-throwing on any failure
        // (a null value becomes an empty string).
        public static string GetDisplayText(Parameter p)
        {
            if (p == null)
            {
                return string.Empty;
            }
            try
            {
                if (p.StorageType == StorageType.String)
                {
                    // Text is returned raw, so an empty string is kept as empty and not replaced
                    // by a formatted form.
                    return p.AsString() ?? string.Empty;
                }
                // AsValueString applies the document's units, so a length reads like the user sees
                // it in Revit, not in internal feet.
                string formatted = p.AsValueString();
                if (!string.IsNullOrEmpty(formatted))
                {
                    return formatted;
                }
                if (p.StorageType == StorageType.Integer)
                {
                    // Integers without a formatted form, such as plain counts, fall back to the
                    // number in the user's culture.
                    return p.AsInteger().ToString(CultureInfo.CurrentCulture);
                }
                if (p.StorageType == StorageType.ElementId)
                {
                    return p.AsValueString() ?? string.Empty;
                }
                // The remaining case is Double storage that had no formatted text; it is rendered
                // with a pooled format string in the current culture.
                return p.AsDouble().ToString(StringPool.GetString137(), CultureInfo.CurrentCulture);
            }
            catch
            {
                return string.Empty;
            }
        }

        // Plans copying the anchor element's values of the named parameters onto the other
        // elements.  Reading stops once the number of values passes CopyPreviewCap, which is
        // reported through copyBeyondCap.
        public static List<ChangeRow> BuildCopyPlan(Document doc, Element anchor, IList<Element> elements, IList<string> paramNames, out List<ParamChange> copyTargets, out bool copyBeyondCap)
        {
            // All three outputs are assigned before any early return, as out parameters require,
            // so callers always get empty collections rather than null.
            List<ChangeRow> changes = new List<ChangeRow>();
            copyTargets = new List<ParamChange>();
            copyBeyondCap = false;
            if (doc == null || anchor == null || elements == null || paramNames == null || paramNames.Count == 0)
            {
                return changes;
            }
            Dictionary<string, ParamValue> anchorValues = new Dictionary<string, ParamValue>(StringComparer.Ordinal);
            foreach (string name in paramNames)
            {
                // Anchor values are read once per name and reused as the source for every target
                // element.
                anchorValues[name] = ReadParameterValue(FindParameter(anchor, name));
            }
            List<Element> kept = new List<Element>();
            List<IDictionary<string, ParamValue>> keptValues = new List<IDictionary<string, ParamValue>>();
            List<string> keptCategories = new List<string>();
            List<string> keptGroups = new List<string>();
            OptionItem.ElementNameLookup resolver = new OptionItem.ElementNameLookup(doc);
            foreach (Element element in elements)
            {
                // The anchor is skipped by id, so it is never listed as a copy target even when it
                // is in the element list.
                if (element == null || element.Id == anchor.Id)
                {
                    continue;
                }
                // The cap is checked before the next element is read. Example: with 4 names and a
                // cap of 3000, 750 targets are kept, since 751 × 4 = 3004 would pass it. The
                // kept.Count > 0 test ensures at least one target is read even when the name list
                // alone passes the cap.
                if ((kept.Count + 1) * paramNames.Count > CopyPreviewCap && kept.Count > 0)
                {
                    copyBeyondCap = true;
                    break;
                }
                Dictionary<string, ParamValue> target = new Dictionary<string, ParamValue>(StringComparer.Ordinal);
                foreach (string name in paramNames)
                {
                    target[name] = ReadParameterValue(FindParameter(element, name));
                }
                kept.Add(element);
                keptValues.Add(target);
                // The four kept lists run in parallel: index i in each refers to the same target
                // element.
                keptCategories.Add(GetGroupName(element));
                keptGroups.Add(resolver.A(element.Id));
            }
            // Each returned ParamChange points back into kept through its Target index, which is
            // how rows below recover the element id and label.
            copyTargets = ChangeMessages2.BuildChanges(paramNames, anchorValues, keptValues, keptCategories, keptGroups);
            foreach (ParamChange pc in copyTargets)
            {
                changes.Add(new ChangeRow { Id = kept[pc.Target].Id, Element = GetUniqueLabel(kept[pc.Target]), Param = pc.Param, OldValue = pc.Old, NewValue = pc.New, Skip = pc.Skip });
            }
            return changes;
        }

        // Captures a parameter's existence, writability, storage kind, displayed text and
        // invariant raw value.
        public static ParamValue ReadParameterValue(Parameter p)
        {
            if (p == null)
            {
                // A missing parameter becomes the shared Missing value, not an instance with
                // Exists set to true.
                return ParamValue.Missing;
            }
            string raw;
            try
            {
                switch (p.StorageType)
                {
                    case StorageType.String:
                        raw = p.AsString() ?? string.Empty;
                        break;
                    case StorageType.Integer:
                        // Raw values use the invariant culture so the same stored value gives the
                        // same text on any user locale, which makes them comparable across
                        // machines.
                        raw = p.AsInteger().ToString(CultureInfo.InvariantCulture);
                        break;
                    case StorageType.Double:
                        raw = p.AsDouble().ToString(StringPool.GetString145(), CultureInfo.InvariantCulture);
                        break;
                    case StorageType.ElementId:
                        // ElementId values are stored as their numeric id text via GetIdText.
                        raw = GetIdText(p.AsElementId());
                        break;
                    default:
                        raw = string.Empty;
                        break;
                }
                // For non-text parameters an unset value clears Raw, so an empty integer or double
                // isn't mistaken for a stored 0 or -1 id.
                if (!p.HasValue && p.StorageType != StorageType.String)
                {
                    raw = string.Empty;
                }
            }
            catch
            {
                // A read failure leaves Raw empty, but the parameter still reports Exists true
                // below.
                raw = string.Empty;
            }
            return new ParamValue
            {
                Exists = true,
                ReadOnly = p.IsReadOnly,
                Kind = p.StorageType.ToString(),
                Text = GetDisplayText(p),
                Raw = raw
            };
        }

        // The group an element belongs to, by name - null when it belongs to no group or the
        // group cannot be resolved.
        public static string GetGroupName(Element element)
        {
            try
            {
                // A GroupId of InvalidElementId marks an ungrouped element and returns null, not a
                // placeholder.
                if (element == null || element.GroupId == null || element.GroupId == ElementId.InvalidElementId)
                {
                    return null;
                }
                Element group = element.Document.GetElement(element.GroupId);
                string name = group != null ? group.Name : null;
                // A group that resolves but has no usable name gets a pooled placeholder, which
                // keeps grouped elements apart from ungrouped (null) ones.
                return string.IsNullOrEmpty(name) ? StringPool.GetString146() : name;
            }
            catch
            {
                return null;
            }
        }

        // Writes one parameter onto another of the same storage type; false on a read-only
        // target or a write the document rejects.
        private static bool WriteParameter(Parameter source, Parameter target)
        {
            // Mismatched storage types are refused up front, since a Set overload would not match
            // the source value.
            if (source.StorageType != target.StorageType)
            {
                return false;
            }
            switch (source.StorageType)
            {
                case StorageType.String:
                    // A null text source is written as an empty string, not passed on as null.
                    return target.Set(source.AsString() ?? string.Empty);
                case StorageType.Integer:
                    return target.Set(source.AsInteger());
                case StorageType.Double:
                    return target.Set(source.AsDouble());
                case StorageType.ElementId:
                    return target.Set(source.AsElementId());
                default:
                    return false;
            }
        }

        // One row per element that carries the parameter as text, holding its current value.
        public static List<ChangeRow> CollectTextValues(IList<Element> elements, string paramName)
        {
            List<ChangeRow> changes = new List<ChangeRow>();
            if (elements == null || string.IsNullOrEmpty(paramName))
            {
                return changes;
            }
            foreach (Element element in elements)
            {
                Parameter p = FindParameter(element, paramName);
                // Elements without the parameter, or with a non-text one of that name, are left
                // out and don't appear as rows.
                if (p == null || p.StorageType != StorageType.String)
                {
                    continue;
                }
                changes.Add(new ChangeRow { Id = element.Id, Element = GetUniqueLabel(element), OldValue = p.AsString() ?? string.Empty });
            }
            return changes;
        }

        // Replaces the search text in each row's value and returns only the rows whose value
        // actually changes.
        public static List<ChangeRow> ReplaceText(IList<ChangeRow> cells, string find, string replacement, bool matchCase, MatchMode mode, out string failure)
        {
            // failure is assigned first so every return path leaves it set, as the out parameter
            // requires.
            failure = null;
            List<ChangeRow> final = new List<ChangeRow>();
            if (cells == null || string.IsNullOrEmpty(find))
            {
                return final;
            }
            // The whole column is replaced in one call. The array that comes back lines up index
            // for index with cells; a null array means the pattern failed, and failure then
            // carries the reason.
            string[] newValues = TextPatterns.ReplaceMatchesByMode(cells.Select(c => c.OldValue ?? string.Empty).ToList(), find, replacement, matchCase, mode, out failure);
            if (newValues == null)
            {
                return final;
            }
            for (int i = 0; i < cells.Count; i++)
            {
                ChangeRow cell = cells[i];
                string oldValue = cell.OldValue ?? string.Empty;
                string value = newValues[i];
                // Rows whose value comes out identical are dropped, so only real edits reach the
                // preview. Example: replacing "A" in "B-1" leaves it as it is, so that row is
                // omitted.
                if (value == oldValue) continue;
                // The row is rebuilt with just id, label and both values; other fields of the
                // input row are not carried over.
                final.Add(new ChangeRow { Id = cell.Id, Element = cell.Element, OldValue = oldValue, NewValue = value });
            }
            return final;
        }

        /// <summary>
        /// Collects the text values and replaces in one step; invalid element or name input returns
        /// an empty list before any pattern work.
        /// </summary>
        public static List<ChangeRow> ReplaceText(IList<Element> elements, string paramName, string find, string replacement, bool matchCase, MatchMode mode, out string failure)
        {
            failure = null;
            if (elements == null || string.IsNullOrEmpty(paramName))
            {
                return new List<ChangeRow>();
            }
            return ReplaceText(CollectTextValues(elements, paramName), find, replacement, matchCase, mode, out failure);
        }

        // Locates each element with its base elevation and reads the parameter's current value
        // where it is writable and numeric, ready for numbering by level bands.
        public static ElevationBandSet BuildElevationBands(IList<Element> elements, string paramName)
        {
            // The band height is 1000 mm converted to Revit's internal units (feet), about 3.281,
            // and it travels with the set into BuildNumberingChanges.
            ElevationBandSet bands = new ElevationBandSet { Param = paramName, Band = UnitUtils.ConvertToInternalUnits(1000d, UnitTypeId.Millimeters) };
            if (elements == null || string.IsNullOrEmpty(paramName))
            {
                return bands;
            }
            // Level elevations are read once for the whole list, not once per element.
            List<double> levels = GetLevelElevations(elements);
            foreach (Element element in elements)
            {
                XYZ point = GetLocationPoint(element);
                Parameter p = FindParameter(element, paramName);
                // Elements that can't take a number stay in the lists with an empty old value, so
                // that Items, Ids and Names keep the same index for every element.
                bool editable = p != null && !p.IsReadOnly && IsNumericParameter(p);
                bands.Items.Add(new ChangeTarget(
                    new LocatedPoint(point.X, point.Y, point.Z, GetBaseElevation(element, point, levels), GetDisplayName(element)),
                    editable ? GetDisplayText(p) : string.Empty,
                    editable,
                    editable && p.StorageType == StorageType.Integer,
                    editable && p.StorageType == StorageType.Double));
                bands.Ids.Add(element.Id);
                bands.Names.Add(GetUniqueLabel(element));
            }
            return bands;
        }

        // The numbering changes for a prepared band set, one row per value produced.
        public static List<ChangeRow> BuildNumberingChanges(ElevationBandSet bands, string prefix, string suffix, decimal start, decimal step, int width, ArrangeOrder order, char separator = ',')
        {
            List<ChangeRow> changes = new List<ChangeRow>();
            if (bands == null)
            {
                return changes;
            }
            // DecimalFormat.A returns index-to-value pairs; each key indexes the parallel Items,
            // Ids and Names lists built by BuildElevationBands.
            foreach (KeyValuePair<int, string> numbered in DecimalFormat.A(bands.Items, order, bands.Band, prefix, suffix, start, step, width, separator))
            {
                ChangeTarget target = bands.Items[numbered.Key];
                changes.Add(new ChangeRow
                {
                    Id = bands.Ids[numbered.Key],
                    Element = bands.Names[numbered.Key],
                    OldValue = target.OldValue,
                    NewValue = numbered.Value,
                    IntegerTarget = target.Integer,
                    RealTarget = target.Real
                });
            }
            return changes;
        }

        // Project elevations of all levels in the elements' document, ascending.
        private static List<double> GetLevelElevations(IList<Element> elements)
        {
            List<double> elevations = new List<double>();
            // All elements are assumed to share the first element's document; levels are collected
            // from that one document.
            Document doc = elements.Count > 0 ? elements[0].Document : null;
            if (doc == null)
            {
                return elevations;
            }
            try
            {
                foreach (Element element in new FilteredElementCollector(doc).OfClass(typeof(Level)))
                {
                    Level level = (Level)element;
                    elevations.Add(level.ProjectElevation);
                }
            }
            catch
            {
                // Levels that cannot be read leave the list as collected so far.
            }
            // The ascending sort is what GetBaseElevation depends on when it keeps the last level
            // at or below a point.
            elevations.Sort();
            return elevations;
        }

        // The element's own level elevation, else the highest level at or below its point.
        private static double GetBaseElevation(Element element, XYZ point, List<double> levels)
        {
            try
            {
                // An element's own LevelId wins over any geometric guess.
                Level level = element.LevelId != null && element.LevelId != ElementId.InvalidElementId
                    ? element.Document.GetElement(element.LevelId) as Level
                    : null;
                if (level != null)
                {
                    return level.ProjectElevation;
                }
            }
            catch
            {
                // Fall back to the level list below.
            }
            if (levels.Count == 0)
            {
                return 0d;
            }
            // The search starts at the lowest level, so a point below every level still maps to
            // the lowest one and not to zero.
            double result = levels[0];
            foreach (double elevation in levels)
            {
                // The 0.001 ft tolerance absorbs rounding at a level's height. Example: levels 0,
                // 10 and 20 with Z = 9.9995 gives 10, since 10 ≤ 10.0005.
                if (elevation <= point.Z + 0.001)
                {
                    result = elevation;
                }
            }
            return result;
        }

        // The element's location point, or the midpoint of its location curve, else the origin.
        private static XYZ GetLocationPoint(Element element)
        {
            try
            {
                LocationPoint locationPoint = element.Location as LocationPoint;
                if (locationPoint != null)
                {
                    return locationPoint.Point;
                }
                LocationCurve locationCurve = element.Location as LocationCurve;
                if (locationCurve != null && locationCurve.Curve != null)
                {
                    // Evaluate with normalized = true takes 0.5 as halfway along the curve, giving
                    // a wall or beam its midpoint.
                    return locationCurve.Curve.Evaluate(0.5, true);
                }
            }
            catch
            {
                // Unreadable locations fall back to the origin.
            }
            // Elements with no location fall back to the origin, which puts them at elevation 0
            // for banding.
            return XYZ.Zero;
        }

        // Counts how many of the planned mark/number values already occur on other elements of
        // the same category.
        private static int CountExistingDuplicates(Document doc, IList<ChangeRow> rows, string paramName)
        {
            try
            {
                List<KeyValuePair<string, string>> planned = new List<KeyValuePair<string, string>>();
                // Elements in the plan are excluded from the existing-value scan below, since
                // their current values are about to be replaced.
                HashSet<long> touched = new HashSet<long>();
                Dictionary<string, KeyValuePair<ElementId, BuiltInParameter>> groups = new Dictionary<string, KeyValuePair<ElementId, BuiltInParameter>>(StringComparer.Ordinal);
                foreach (ChangeRow row in rows)
                {
                    Element element = doc.GetElement(row.Id);
                    if (element == null || element.Category == null)
                    {
                        continue;
                    }
                    BuiltInParameter bip = GetNumberingParameter(FindParameter(element, paramName));
                    if (bip == BuiltInParameter.INVALID)
                    {
                        continue;
                    }
                    // The key joins the category id value and the built-in parameter number, so
                    // marks are compared only within one category and one parameter.
                    string key = OptionItem.ElementIds.A(element.Category.Id).ToString() + StringPool.GetString156() + ((int)bip).ToString();
                    if (!groups.ContainsKey(key))
                    {
                        groups[key] = new KeyValuePair<ElementId, BuiltInParameter>(element.Category.Id, bip);
                    }
                    planned.Add(new KeyValuePair<string, string>(key, row.NewValue));
                    touched.Add(OptionItem.ElementIds.A(row.Id));
                }
                // When no row maps to a mark or room number there is nothing to compare, and the
                // document isn't scanned.
                if (planned.Count == 0)
                {
                    return 0;
                }
                List<KeyValuePair<string, string>> existing = new List<KeyValuePair<string, string>>();
                foreach (KeyValuePair<string, KeyValuePair<ElementId, BuiltInParameter>> group in groups)
                {
                    BuiltInParameter bip = group.Value.Value;
                    // Each category/parameter group costs one collector pass over the category's
                    // instances.
                    foreach (Element other in new FilteredElementCollector(doc).OfCategoryId(group.Value.Key).WhereElementIsNotElementType())
                    {
                        if (touched.Contains(OptionItem.ElementIds.A(other.Id)))
                        {
                            continue;
                        }
                        Parameter p = other.get_Parameter(bip);
                        if (p != null && p.StorageType == StorageType.String)
                        {
                            // The existing value is added even when AsString returns null;
                            // DuplicateCounter decides how such values count.
                            existing.Add(new KeyValuePair<string, string>(group.Key, p.AsString()));
                        }
                    }
                }
                return DuplicateCounter.CountDuplicates(planned, existing);
            }
            catch
            {
                // Any failure during the scan reports zero duplicates, not an error.
                return 0;
            }
        }

        // The built-in mark or room number behind a text parameter, else INVALID.
        private static BuiltInParameter GetNumberingParameter(Parameter p)
        {
            // Only built-in definitions can carry a BuiltInParameter, so shared and project
            // parameters give INVALID.
            InternalDefinition def = p != null ? p.Definition as InternalDefinition : null;
            if (def == null || p.StorageType != StorageType.String)
            {
                return BuiltInParameter.INVALID;
            }
            BuiltInParameter bip = def.BuiltInParameter;
            // Only the model Mark and the room Number are checked for duplicates; any other
            // built-in text parameter is ignored.
            if (bip != BuiltInParameter.ALL_MODEL_MARK && bip != BuiltInParameter.ROOM_NUMBER)
            {
                return BuiltInParameter.INVALID;
            }
            return bip;
        }

        // Keeps the items whose element is free; each busy one is counted and reported.
        private static List<T> FilterBusy<T>(Document doc, IList<T> items, Func<T, ElementId> idOf, Func<T, string> labelOf, ChangeCounts counts)
        {
            OptionItem.ElementNameLookup lookup = new OptionItem.ElementNameLookup(doc);
            List<T> free = new List<T>(items.Count);
            foreach (T item in items)
            {
                // A non-null result from lookup.A is taken as the owner and makes the item busy; a
                // null result keeps it.
                string owner = lookup.A(idOf(item));
                if (owner == null)
                {
                    free.Add(item);
                }
                else
                {
                    counts.Busy++;
                    // Each busy item is also counted in Busy and recorded as a line: the item's
                    // label, a pooled separator, then the owner.
                    counts.Failures.Add(labelOf(item) + StringPool.GetString157() + owner);
                }
            }
            return free;
        }

        // "Category: Name" for a category-backed element, falling back to the name or the category alone.
        public static string GetDisplayName(Element element)
        {
            if (element == null)
            {
                return StringPool.GetString158();
            }
            string name;
            // Reading Name can throw for some element kinds, so the failure is treated as an
            // unnamed element.
            try { name = element.Name; } catch { name = null; }
            string category = element.Category != null ? element.Category.Name : null;
            if (string.IsNullOrEmpty(name))
            {
                // With no name, the category alone, or a pooled placeholder, stands in as the
                // label.
                return category ?? StringPool.GetString158();
            }
            return string.IsNullOrEmpty(category) ? name : category + StringPool.GetString142() + name;
        }

        // The display name followed by the element id, for grid labels and status lines.
        public static string GetUniqueLabel(Element element)
        {
            if (element == null)
            {
                return StringPool.GetString158();
            }
            // Adding the id keeps labels unique when several elements share a category and name.
            return GetDisplayName(element) + StringPool.GetString159() + GetIdText(element.Id);
        }

        // Renders an element id as its numeric value.
        public static string GetIdText(ElementId id)
        {
            if (id == null)
            {
                return StringPool.GetString160();
            }
            // A null id gets a pooled placeholder, not an exception.
            return id.Value.ToString();
        }

        /// <summary>
        /// One bindable summary row. Name and IsText are fixed when the row is created; Count,
        /// Distinct and Total notify bindings when they change.
        /// </summary>
        public class ParameterSummaryRow : INotifyPropertyChanged
        {
            private int _count;
            private int _distinct;
            private string _total;

            public override string ToString()
            {
                return Name ?? string.Empty;
            }

            public string Name { get; set; }

            public bool IsText { get; set; }

            public int Count
            {
                get { return _count; }
                set
                {
                    // Setting an equal value returns early, so bindings are not refreshed for
                    // nothing.
                    if (_count == value) return;
                    _count = value;
                    OnPropertyChanged(StringPool.GetString267());
                    // Both Count and Distinct also raise a second, shared name, which lets a
                    // property built from both refresh when either changes.
                    OnPropertyChanged(StringPool.GetString268());
                }
            }

            public int Distinct
            {
                get { return _distinct; }
                set
                {
                    if (_distinct == value) return;
                    _distinct = value;
                    OnPropertyChanged(StringPool.GetString269());
                    OnPropertyChanged(StringPool.GetString268());
                }
            }

            public string Total
            {
                get { return _total; }
                set
                {
                    if (_total == value) return;
                    _total = value;
                    OnPropertyChanged(StringPool.GetString270());
                }
            }

            public string Display
            {
                get { return Name; }
            }

            public string Detail
            {
                get
                {
                    // Numeric rows show only the count; text rows also show the number of distinct
                    // values.
                    if (!IsText)
                    {
                        return StringPool.GetString271() + Count.ToString();
                    }
                    return StringPool.GetString271() + Count.ToString() + StringPool.GetString272() + Distinct.ToString();
                }
            }

            /// <summary>
            /// Copies the three notifying values into an existing row, so a bound row updates in
            /// place; Name and IsText are left as they are.
            /// </summary>
            public void CopyFrom(ParameterSummaryRow other)
            {
                if (other == null) return;
                Count = other.Count;
                Distinct = other.Distinct;
                Total = other.Total;
            }

            public event PropertyChangedEventHandler PropertyChanged;

            private void OnPropertyChanged(string propertyName)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        // Raw per-parameter aggregates plus the spec behind each numeric kind.
        public sealed class ParameterSnapshot
        {
            /// <summary>
            /// Entries come from ValueAggregator; Types maps each numeric kind key to its spec for
            /// formatting.
            /// </summary>
            public IList<ValueSummary> Entries = new List<ValueSummary>();
            public Dictionary<string, ForgeTypeId> Types = new Dictionary<string, ForgeTypeId>(StringComparer.Ordinal);
        }

        public sealed class ElevationBandSet
        {
            /// <summary>
            /// Items, Ids and Names are filled together and share one index per element; Band is
            /// the level-band height in internal units.
            /// </summary>
            public string Param;
            public double Band;
            public List<ChangeTarget> Items = new List<ChangeTarget>();
            public List<ElementId> Ids = new List<ElementId>();
            public List<string> Names = new List<string>();
        }
    }
}

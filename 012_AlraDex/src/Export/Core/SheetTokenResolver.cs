/*
 * Builds the list of parameter names offered in the tag menu and fills each sheet's values for the
 * source tags of a file name template. BuildParameterCatalog feeds parameter names into a
 * ParameterCatalog from three places: a few sheets, one title block instance and its type per
 * title block type, and the project information. FillSheetTokens parses the template's distinct
 * source tags once. For each sheet item it then writes one value per tag key into NameValues, read
 * from the sheet, from the title block chosen by SheetFormatHelper.FindMatchingElement, or from
 * the project information. Revit API failures are caught and end up as missing names or empty
 * values.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using B;
using StringResources;
using ElementIdHelper = AlraDex.Core.Elements.ElementIds;

namespace Export.Core
{
    /// <summary>
    /// Reads parameter names and values of the sheets, their title blocks and the project.
    /// </summary>
    public static class SheetTokenResolver
    {
        /// <summary>
        /// Only the first five sheets of the given sequence are scanned, so a parameter that exists
        /// only on later sheets will not appear in the catalog.
        /// </summary>
        private const int SheetsToScan = 5;

        /// <summary>
        /// Parameter names seen on the first up to five sheets, on the title blocks
        /// (first instance and type of each type) and on the project information.
        /// </summary>
        public static ParameterCatalog BuildParameterCatalog(Document doc, IEnumerable<ViewSheet> sheets,
            IDictionary<ElementId, List<Element>> groupsByOwner)
        {
            var result = new ParameterCatalog();

            foreach (var sheet in (sheets ?? Enumerable.Empty<ViewSheet>()).Take(SheetsToScan))
                GatherFrom(result, ExportScope.Sheet, sheet);

            // Keyed by the numeric type id, so with three instances of one title block type only
            // the first valid instance and its type are read.
            var seenTypes = new HashSet<long>();
            foreach (var element in (groupsByOwner ?? new Dictionary<ElementId, List<Element>>()).Values
                .SelectMany(list => list))
            {
                ElementId typeId;
                try
                {
                    if (element == null || !element.IsValidObject) continue;
                    typeId = element.GetTypeId();
                }
                catch
                {
                    continue;
                }

                // HashSet.Add returns false for a type already seen, which skips the repeat.
                if (!seenTypes.Add(ElementIdHelper.Number(typeId))) continue;

                GatherFrom(result, ExportScope.TitleBlock, element);
                // The type carries type parameters that the instance does not list; if fetching it
                // fails, the instance's names are already in the catalog.
                try { GatherFrom(result, ExportScope.TitleBlock, doc.GetElement(typeId)); }
                catch { /* The instance already carries the parameters. */ }
            }

            try { GatherFrom(result, ExportScope.Project, doc.ProjectInformation); }
            catch { /* No project information in the document. */ }

            return result;
        }

        /// <summary>
        /// Fills the values of the template's source tags for every sheet.
        /// </summary>
        public static void FillSheetTokens(Document doc, IEnumerable<SheetItem> items, string template,
            IDictionary<ElementId, List<Element>> groupsByOwner, IList<string> excludedTypes)
        {
            var tokens = TagTemplate.ParseDistinctTags(template);

            Element projectInfo = null;
            // Project information is fetched only when some tag actually refers to the project.
            if (tokens.Any(t => t.Source.GetValueOrDefault() == ExportScope.Project))
            {
                try { projectInfo = doc.ProjectInformation; }
                catch { }
            }

            foreach (var item in items ?? Enumerable.Empty<SheetItem>())
            {
                // Keys built by BuildKey contain this separator, so every earlier source-tag value
                // is removed before new ones are written, including values for tags no longer in
                // the template.
                foreach (var key in item.NameValues.Keys.Where(k => k.Contains(StringPool.GetString297())).ToList())
                    item.NameValues.Remove(key);

                // With no source tags the cleanup above still runs and the sheet gets no new
                // values.
                if (tokens.Count == 0) continue;

                var sheet = item.FindIn(doc);
                Element titleBlock = null;
                Element titleBlockType = null;
                // The title block is looked up only when a title block tag exists;
                // FindMatchingElement skips stop-list types but falls back to the first valid one.
                if (sheet != null && tokens.Any(t => t.Source.GetValueOrDefault() == ExportScope.TitleBlock))
                {
                    titleBlock = SheetFormatHelper.FindMatchingElement(item.Id, groupsByOwner, excludedTypes);
                    try { titleBlockType = titleBlock != null ? doc.GetElement(titleBlock.GetTypeId()) : null; }
                    catch { }
                }

                foreach (var token in tokens)
                {
                    string value = null;
                    // Source.Value cannot throw here because ParseDistinctTags keeps only tokens
                    // that have a Source.
                    switch (token.Source.Value)
                    {
                        case ExportScope.Sheet:
                            value = ParameterText(doc, FindParameter(sheet, token.Param));
                            break;
                        case ExportScope.TitleBlock:
                            // The instance parameter wins; the type is consulted only when the
                            // instance has no parameter of that name.
                            value = ParameterText(doc, FindParameter(titleBlock, token.Param) ?? FindParameter(titleBlockType, token.Param));
                            break;
                        case ExportScope.Project:
                            value = ParameterText(doc, FindParameter(projectInfo, token.Param));
                            break;
                    }
                    // A missing parameter or unreadable value is stored as an empty string, so
                    // every tag key is present for every processed sheet.
                    item.NameValues[token.Key] = value ?? string.Empty;
                }
            }
        }

        private static void GatherFrom(ParameterCatalog result, ExportScope source, Element element)
        {
            if (element == null) return;

            try
            {
                if (!element.IsValidObject) return;

                foreach (Parameter param in element.Parameters)
                {
                    try
                    {
                        // Parameters with StorageType.None hold no value and are left out of the
                        // menu.
                        if (param == null || param.StorageType == StorageType.None) continue;

                        result.AddName(source, param.Definition?.Name);
                    }
                    catch { /* The parameter is deleted. */ }
                }
            }
            catch
            {
            }
        }

        private static Parameter FindParameter(Element element, string name)
        {
            if (element == null || string.IsNullOrEmpty(name)) return null;

            try
            {
                if (!element.IsValidObject) return null;

                // LookupParameter needs the exact name; the loop below is a case-insensitive
                // fallback, so a tag parameter "revision" still finds a parameter named
                // "Revision".
                var param = element.LookupParameter(name);
                if (param != null) return param;

                foreach (Parameter p in element.Parameters)
                {
                    if (p == null) continue;
                    if (string.Equals(p.Definition?.Name, name, StringComparison.OrdinalIgnoreCase))
                        return p;
                }
            }
            catch { }

            return null;
        }

        private static string ParameterText(Document doc, Parameter param)
        {
            if (param == null) return null;

            try
            {
                if (param.StorageType == StorageType.String)
                    return param.AsString();

                // For an ElementId parameter the displayed text is preferred, then the referenced
                // element's name; an invalid id yields null.
                if (param.StorageType == StorageType.ElementId)
                {
                    var id = param.AsElementId();
                    if (id == null || id == ElementId.InvalidElementId) return null;

                    var shown = param.AsValueString();
                    if (!string.IsNullOrEmpty(shown)) return shown;

                    return doc.GetElement(id)?.Name;
                }

                // Remaining types use formatted text first, then the raw number in invariant
                // culture; for a Double that raw number is in Revit internal units, such as feet
                // for lengths.
                if (!param.HasValue) return null;

                var text = param.AsValueString();
                if (!string.IsNullOrEmpty(text)) return text;

                if (param.StorageType == StorageType.Integer)
                    return param.AsInteger().ToString(CultureInfo.InvariantCulture);
                if (param.StorageType == StorageType.Double)
                    return param.AsDouble().ToString(CultureInfo.InvariantCulture);
            }
            catch { }

            return null;
        }
    }
}

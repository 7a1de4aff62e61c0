/*
 * Static helpers around Revit parameter bindings and parameter groups. Definitions are identified
 * by a text key built from their element id, which FindBinding matches when it scans the
 * document's bindings. Groups travel as enum-name strings, where an empty string means no group
 * and maps to INVALID when a binding is reinserted. Most Revit calls are wrapped in catch-all
 * blocks that return null, an empty string or a partial result instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using App.Strings;

namespace App.Markers
{
    public static class ParameterHelpers
    {
        private static string GetDefinitionKey(InternalDefinition definition)
        {
            // FindBinding compares against this exact form, so any change here changes which
            // bindings are found.
            return StringTable.GetText155() + global::B.ElementIdHelper.a(definition.Id);
        }

        private static Guid? GetSharedGuid(Document document, InternalDefinition definition)
        {
            try
            {
                SharedParameterElement element = document.GetElement(definition.Id) as SharedParameterElement;
                // Null means either the definition is not a shared parameter or the lookup threw.
                return element == null ? (Guid?)null : element.GuidValue;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Each call builds a new set, so callers can change it without affecting others.
        /// </summary>
        public static HashSet<long> GetElementIdSet() => new HashSet<long>(ElementIds.A());

        public static List<LabeledKey> GetParameterGroups()
        {
            List<LabeledKey> groups = new List<LabeledKey>();
            /* string key, not the enum value: the enum allows aliases, which would list a group twice */
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (BuiltInParameterGroup group in Enum.GetValues(typeof(BuiltInParameterGroup)))
            {
                if (group == BuiltInParameterGroup.INVALID || !seen.Add(group.ToString()))
                {
                    continue;
                }
                // Groups with no label, either unparsable or labelled empty by Revit, are left out
                // of the list.
                string label = GetGroupLabel(group.ToString());
                if (!string.IsNullOrEmpty(label))
                {
                    groups.Add(new LabeledKey(group.ToString(), label));
                }
            }
            // Groups with the same display label collapse to the first in enum order, and the rest
            // are sorted by label under the current culture.
            List<LabeledKey> result = groups.GroupBy(
                    delegate (LabeledKey item) { return item.Label; }, StringComparer.CurrentCulture)
                .Select(
                    delegate (IGrouping<string, LabeledKey> grouping) { return grouping.First(); })
                .OrderBy(
                    delegate (LabeledKey item) { return item.Label; }, StringComparer.CurrentCulture)
                .ToList();
            // The empty-key entry goes at the top after sorting; it uses the same label that
            // GetGroupLabel returns for an empty key.
            result.Insert(0, new LabeledKey(string.Empty, StringTable.GetText32()));
            return result;
        }

        private static string GetGroupName(InternalDefinition definition)
        {
            try
            {
                BuiltInParameterGroup group = definition.ParameterGroup;
                // INVALID and a throwing property both give "", which ReInsertBinding turns back
                // into INVALID.
                return group == BuiltInParameterGroup.INVALID ? string.Empty : group.ToString();
            }
            catch
            {
                return string.Empty;
            }
        }

        public static string GetGroupLabel(string key)
        {
            if (string.IsNullOrEmpty(key))
            {
                return StringTable.GetText32();
            }
            try
            {
                return !Enum.TryParse(key, out BuiltInParameterGroup group) ? string.Empty : LabelUtils.GetLabelFor(group) ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        private static bool ReInsertBinding(Document document, Definition definition, Binding binding, string groupKey)
        {
            // An empty or unparsable key falls back to INVALID and does not fail; the result is
            // ReInsert's own success flag.
            if (string.IsNullOrEmpty(groupKey) || !Enum.TryParse(groupKey, out BuiltInParameterGroup group))
            {
                group = BuiltInParameterGroup.INVALID;
            }
            return document.ParameterBindings.ReInsert(definition, binding, group);
        }

        private static bool ReInsertBinding(Document document, InternalDefinition definition, ElementBinding binding, string groupKey)
        {
            // Casts to the base types so that the string-to-group logic lives in one overload.
            return ReInsertBinding(document, (Definition)definition, (Binding)binding, groupKey);
        }

        private static KeyValuePair<InternalDefinition, ElementBinding> FindBinding(Document document, string key)
        {
            // A linear scan where the first match wins; with no match the result is a default pair
            // with a null key and a null value.
            DefinitionBindingMapIterator iterator = document.ParameterBindings.ForwardIterator();
            while (iterator.MoveNext())
            {
                InternalDefinition definition = iterator.Key as InternalDefinition;
                if (definition != null && GetDefinitionKey(definition) == key)
                {
                    // The value is null when the bound object is not an ElementBinding, even
                    // though the definition matched.
                    return new KeyValuePair<InternalDefinition, ElementBinding>(definition, iterator.Current as ElementBinding);
                }
            }
            return default;
        }

        private static Dictionary<long, Category> GetCategoryMap(Document document)
        {
            Dictionary<long, Category> categories = new Dictionary<long, Category>();
            try
            {
                foreach (Category category in document.Settings.Categories)
                {
                    if (category != null)
                    {
                        // Later categories with the same id overwrite earlier ones, and an
                        // exception mid-loop keeps the entries already added.
                        categories[global::B.ElementIdHelper.A(category.Id)] = category;
                    }
                }
            }
            catch
            {
            }
            return categories;
        }

        private static string GetCategoryName(Dictionary<long, Category> categories, long id)
        {
            // Known ids give the category name between two string-table texts; unknown ids fall
            // back to the bare number.
            return categories.TryGetValue(id, out Category category) && category != null ? StringTable.GetText99() + category.Name + StringTable.GetText93()
                : id.ToString();
        }
    }
}

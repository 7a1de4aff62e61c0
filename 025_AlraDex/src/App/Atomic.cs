/*
 * Maps Revit view type names onto a fixed set of view groups and converts between group keys and
 * the comma-separated strings stored in settings. All lists each group with its key, display title
 * and the view type names it covers; ByViewType inverts that list for lookup, while ParseKeys,
 * JoinKeys and ComposeViewGroupList read and write the stored form.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Strings;

namespace App
{
    /// <summary>
    /// The params array is stored as the ViewTypes list without being copied.
    /// </summary>
    public sealed class ViewGroup
    {
        public ViewGroup(string key, string title, params string[] viewTypes)
        {
            Key = key;
            Title = title;
            ViewTypes = viewTypes;
        }

        public string Key { get; }
        public string Title { get; }
        public IReadOnlyList<string> ViewTypes { get; }
    }

    public static class ViewTypes
    {
        public const string Plans = "Plans";
        public const string CeilingPlans = "CeilingPlans";
        public const string StructuralPlans = "StructuralPlans";
        public const string AreaPlans = "AreaPlans";
        public const string Sections = "Sections";
        public const string Elevations = "Elevations";
        public const string Details = "Details";
        public const string ThreeD = "ThreeD";
        public const string Drafting = "Drafting";
        public const string Legends = "Legends";
        public const string Schedules = "Schedules";
        public const string Other = "Other";

        /// <summary>Every view type this window knows, with the key it is stored under.</summary>
        public static readonly IReadOnlyList<ViewGroup> All = new[]
        {
            new ViewGroup(Plans, "Floor Plans", "Floor Plan"),
            new ViewGroup(CeilingPlans, "Ceiling Plans", "Ceiling Plan"),
            new ViewGroup(StructuralPlans, "Structural Plans", "Structural Plan"),
            new ViewGroup(AreaPlans, "Area Plans", "Area Plan"),
            new ViewGroup(Sections, "Sections", "Section"),
            new ViewGroup(Elevations, "Elevations", "Elevation"),
            new ViewGroup(Details, "Details", "Detail"),
            new ViewGroup(ThreeD, "3D Views", "ThreeD", "Perspective"),
            new ViewGroup(Drafting, "Drafting Views", "Drafting View"),
            new ViewGroup(Legends, "Legends", "Legend"),
            new ViewGroup(Schedules, "Schedules / Take-offs", StringTable.GetString826(), StringTable.GetString827(), StringTable.GetString828()),
            new ViewGroup(Other, "Other", StringTable.GetString830(), StringTable.GetString831(), StringTable.GetString832(), StringTable.GetString833(), StringTable.GetString834(), StringTable.GetString835()),
        };

        /// <summary>
        /// Relies on being declared after All, since static initializers run in textual order;
        /// ToDictionary throws if two groups list the same view type name, which would make the
        /// static initialization of this class fail.
        /// </summary>
        private static readonly Dictionary<string, string> ByViewType = All
            .SelectMany(c => c.ViewTypes.Select(t => new KeyValuePair<string, string>(t, c.Key)))
            .ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);

        public static string KeyForViewType(string viewType)
        {
            string key;
            // Null or unlisted names fall into Other; the lookup is ordinal, so case must match,
            // e.g. "Perspective" gives "ThreeD" and "perspective" gives "Other".
            return viewType != null && ByViewType.TryGetValue(viewType, out key) ? key : Other;
        }

        /// <summary>Keys named in a settings string. One that does not match is left out.</summary>
        public static HashSet<string> ParseKeys(string families)
        {
            HashSet<string> known = new HashSet<string>(All.Select(c => c.Key), StringComparer.Ordinal);
            HashSet<string> kept = new HashSet<string>(StringComparer.Ordinal);
            if (string.IsNullOrWhiteSpace(families)) return kept;

            // Either ';' or ',' separates keys; unknown or miscased keys are dropped, e.g. "Plans;
            // legends,Sections" yields Plans and Sections.
            foreach (string name in families.Split(';', ','))
            {
                string key = name.Trim();
                if (known.Contains(key)) kept.Add(key);
            }

            return kept;
        }

        public static string JoinKeys(IEnumerable<string> input)
        {
            HashSet<string> chosen = new HashSet<string>(input ?? Enumerable.Empty<string>(), StringComparer.Ordinal);
            // The output follows the order of All rather than of the input and drops repeats and
            // unknown keys, e.g. {"Sections", "Plans", "x"} gives "Plans,Sections".
            return string.Join(",", All.Where(c => chosen.Contains(c.Key)).Select(c => c.Key));
        }

        /// <summary>The view groups to delete, derived from the separate flags: every group
        /// but schedules for the views, and schedules for their own flag.</summary>
        public static string ComposeViewGroupList(AlraDex.ModelExport.Models.ViewsCleanupMode mode, bool deleteViews, bool deleteSchedules)
        {
            // Any mode other than KeepViewsOnSheets yields an empty string, so no group is named
            // for deletion.
            if (mode != AlraDex.ModelExport.Models.ViewsCleanupMode.KeepViewsOnSheets) return string.Empty;

            var keep = new List<string>();
            if (deleteViews) keep.AddRange(All.Where(c => c.Key != Schedules).Select(c => c.Key));
            if (deleteSchedules) keep.Add(Schedules);
            return JoinKeys(keep);
        }
    }
}

/*
 * Finds or creates a schedule of generic-model openings. FindExistingSchedule scans non-template
 * schedules of that category and returns the first one that has a field with a given name.
 * CreateResult reports that schedule in a message instead of making another one, and only calls
 * CreateSchedule when none is found. GetFreeTitle picks a schedule name that no existing schedule
 * uses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Strings;

namespace App.Model
{
    /// <summary>
    /// On the existing-schedule path only Message is set, leaving ViewId null and Failed false.
    /// </summary>
    public sealed class ScheduleResult
    {
        public ElementId ViewId;
        public bool Failed;
        public string Message = string.Empty;
    }

    public static partial class ScheduleBuilder
    {
        public const string Title = "Ведомость отверстий";

        private static KeyValuePair<string, string> Column(string header, string parameter)
        {
            return new KeyValuePair<string, string>(header, parameter);
        }

        /// <summary>
        /// Each entry pairs a header text with the name of a parameter.
        /// </summary>
        private static readonly KeyValuePair<string, string>[] Columns =
        {
            Column(StringTable.GetCachedString754(), StringTable.GetCachedString760()),
            Column(StringTable.GetString687(), StringTable.GetCachedString761()),
            Column(StringTable.GetString681(), StringTable.GetString618()),
            Column(StringTable.GetString682(), StringTable.GetCachedString762()),
            Column(StringTable.GetString680(), StringTable.GetCachedString763()),
            Column(StringTable.GetString35(), StringTable.GetCachedString764()),
            Column(StringTable.GetString683(), StringTable.GetCachedString765()),
            Column(StringTable.GetString13(), StringTable.GetCachedString766()),
            Column(StringTable.GetCachedString767(), StringTable.GetCachedString768()),
            Column(StringTable.GetCachedString769(), StringTable.GetCachedString770())
        };
        private const string FamilyPart = "Задание на отверстие";

        public static ViewSchedule FindExistingSchedule(Document doc)
        {
            // A failure to enumerate schedules returns null, the same as "not found", so
            // CreateResult then goes on to create one.
            try
            {
                var openingCategoryId = new ElementId(BuiltInCategory.OST_GenericModel);
                foreach (var view in new FilteredElementCollector(doc)
                                        .OfClass(typeof(ViewSchedule)).Cast<ViewSchedule>())
                {
                    // Errors are caught per view, so one unreadable schedule skips only itself.
                    try
                    {
                        if (view.IsTemplate || view.IsTitleblockRevisionSchedule) continue;
                        var def = view.Definition;
                        if (!def.CategoryId.Equals(openingCategoryId)) continue;
                        // Field names are compared exactly, with case counting.
                        for (int i = 0; i < def.GetFieldCount(); i++)
                            if (def.GetField(i).GetName() == StringTable.GetString740()) return view;
                    }
                    catch { /* unreadable schedule */ }
                }
            }
            catch { /* cannot enumerate schedules */ }
            return null;
        }

        public static ScheduleResult CreateResult(Document doc)
        {
            var existing = FindExistingSchedule(doc);
            if (existing != null)
                return new ScheduleResult { Message = StringTable.GetString741() + existing.Name + StringTable.GetString742() };
            return CreateSchedule(doc);
        }

        private static string GetFreeTitle(Document doc)
        {
            // Names are compared ignoring case under the current culture.
            var taken = new HashSet<string>(StringComparer.CurrentCultureIgnoreCase);
            try
            {
                foreach (var view in new FilteredElementCollector(doc).OfClass(typeof(ViewSchedule)).Cast<ViewSchedule>())
                    taken.Add(view.Name);
            }
            catch { /* collector failures leave the base name */ }

            // The base title is used if it is free; otherwise numbering starts at 2 and stops at
            // the first unused name. With base, 2 and 3 all taken, it returns 4.
            if (!taken.Contains(StringTable.GetCachedString758())) return StringTable.GetCachedString758();
            int index = 2;
            while (true)
            {
                string name = StringTable.GetCachedString759() + index.ToString();
                if (!taken.Contains(name)) return name;
                index++;
            }
        }
    }
}

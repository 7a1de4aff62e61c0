/*
 * Collects grids and levels and switches both ends of each between model-wide (3D) and
 * view-specific (2D) extent in one view. Collect prefers the current selection and falls back to
 * every grid and level the active view shows, reporting through wholeView which source it used.
 * Apply takes that list and the view it should act in, and changes the ends inside one
 * transaction. It counts datums changed or skipped and collects per-end failures, and Describe
 * names a datum in those messages.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using AlraDex.Core;

namespace AlraDex.ViewTools.Services
{
    // Оси сетки и уровни, которые видны в активном виде, можно показать на весь 3D или
    // погасить до одной плоскости. В 3D у оси есть две головы, и каждую можно тянуть отдельно,
    // поэтому разделывают обе сразу.
    public static class DatumExtentService
    {
        // Оси и уровни из выделения и, если их нет, со всего вида.
        public static List<DatumPlane> Collect(UIDocument uidoc, bool grids, bool levels, out bool wholeView)
        {
            // wholeView stays false on an early return or when the selection yields matches; it is
            // set true before the view scan even if that scan then finds nothing.
            wholeView = false;
            var result = new List<DatumPlane>();
            if (uidoc == null || uidoc.Document == null) return result;

            var doc = uidoc.Document;
            var view = uidoc.ActiveView;
            if (view == null) return result;

            try
            {
                // Selected elements that are not grids or levels, or whose kind is switched off by
                // the flags, are ignored; an error while reading the selection leaves the list
                // empty, so the view scan runs.
                foreach (var id in uidoc.Selection.GetElementIds())
                    if (doc.GetElement(id) is DatumPlane dp && Suits(dp, grids, levels)) result.Add(dp);
            }
            catch { }

            if (result.Count > 0) return result;

            wholeView = true;
            try
            {
                // A collector scoped to view.Id returns only elements visible in that view; the
                // category filter narrows it to grids and levels, and the DatumPlane check plus
                // Suits then applies the flags.
                IEnumerable<Element> rest = new FilteredElementCollector(doc, view.Id)
                    .WherePasses(new ElementMulticategoryFilter(new List<BuiltInCategory>
                    {
                        BuiltInCategory.OST_Grids,
                        BuiltInCategory.OST_Levels
                    }))
                    .WhereElementIsNotElementType();

                foreach (var e in rest)
                    if (e is DatumPlane dp && Suits(dp, grids, levels)) result.Add(dp);
            }
            catch { }
            return result;
        }

        private static bool Suits(DatumPlane datum, bool grids, bool levels)
        {
            if (datum == null) return false;
            // Any other DatumPlane subtype, neither Grid nor Level, is rejected.
            if (datum is Grid) return grids;
            if (datum is Level) return levels;
            return false;
        }

        public class Result
        {
            public int Changed { get; set; }
            public int Skipped { get; set; }
            public List<string> Failures { get; } = new List<string>();
        }

        public static Result Apply(Document doc, View view, IList<DatumPlane> datums, bool toThreeD)
        {
            var result = new Result();
            if (doc == null || view == null || datums == null || datums.Count == 0) return result;

            var extent = toThreeD ? DatumExtentType.Model : DatumExtentType.ViewSpecific;
            var ends = new[] { DatumEnds.End0, DatumEnds.End1 };

            using (var transaction = ApiContext.Begin(doc, toThreeD ? "AlraDex: оси в 3D" : "AlraDex: оси в 2D"))
            {
                foreach (var datum in datums)
                {
                    if (datum == null) continue;

                    bool visible;
                    try
                    {
                        // Datums that cannot appear in the view, or whose check throws, count as
                        // skipped without any failure text.
                        visible = datum.CanBeVisibleInView(view);
                    }
                    catch
                    {
                        result.Skipped++;
                        continue;
                    }
                    if (!visible)
                    {
                        result.Skipped++;
                        continue;
                    }

                    var any = false;
                    foreach (var end in ends)
                    {
                        try
                        {
                            // Ends already at the target are left alone, so a datum whose two ends
                            // both match counts as skipped; with toThreeD, End0 already Model and
                            // End1 ViewSpecific, only End1 is set and the datum counts once as
                            // changed.
                            if (datum.GetDatumExtentTypeInView(end, view) == extent) continue;
                            datum.SetDatumExtentType(end, view, extent);
                            any = true;
                        }
                        catch (Exception ex)
                        {
                            // A failing end adds a message but the other end is still tried, and
                            // if that end changes, the datum still counts as changed.
                            result.Failures.Add(RevitErrors.Line(Describe(datum), ex));
                        }
                    }
                    if (any) result.Changed++; else result.Skipped++;
                }

                string refusal;
                // When Revit refuses the commit, a fresh Result replaces the counts and earlier
                // failures with a single rollback message, since nothing was kept.
                if (!ApiContext.Commit(transaction, out refusal))
                    return new Result { Failures = { ApiContext.RolledBack("Revit отменил правку, вид не изменён.", refusal) } };
            }
            return result;
        }

        public static string Describe(DatumPlane datum)
        {
            // A null datum gets the bare grid word, and anything that is not a Level is labelled
            // as a grid.
            if (datum == null) return "ось";
            return (datum is Level ? "Уровень" : "Ось") + " " + (datum.Name ?? string.Empty);
        }
    }
}

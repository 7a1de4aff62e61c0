using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using AlraDex.Core;
using AlraDex.Openings.Models;
using App.Model;
using Imaging;

namespace AlraDex.Openings.Services
{
    /// <summary>
    /// Task cubes in the model: generic-model instances whose TELRETIA_Ключ holds the key of the
    /// crossing they stand for (a merged cube holds several keys, separated by ';').
    /// A cube's family is placed by its centre; its depth runs along its own X axis, turned to the
    /// route in plan, width along Y, height along Z. Through a floor (a steep route) the cube is not
    /// turned: the crossing's depth goes into the height and the route's height into the depth.
    /// </summary>
    public static class OpeningPlacer
    {
        internal const char KeySeparator = ';';

        // Revit stores lengths in feet: 1 mm and 5 mm.
        private const double SizeTolerance = 1.0 / 304.8;
        private const double PlaceTolerance = 5.0 / 304.8;

        /// <summary>Cubes by the text of their key, each once (a merged cube's text holds several keys).</summary>
        public static Dictionary<string, FamilyInstance> ExistingTasks(Document doc)
        {
            var tasks = new Dictionary<string, FamilyInstance>(StringComparer.Ordinal);
            if (doc == null) return tasks;
            foreach (FamilyInstance instance in new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_GenericModel)
                         .WhereElementIsNotElementType().OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>())
            {
                if (KeysOf(instance).Count > 0) tasks[Text(instance, ParameterNames.Key)] = instance;
            }
            return tasks;
        }

        /// <summary>The cubes under each single key: a merged cube is listed under each of its keys.</summary>
        internal static Dictionary<string, FamilyInstance> ByKey(Dictionary<string, FamilyInstance> tasks)
        {
            var index = new Dictionary<string, FamilyInstance>(StringComparer.Ordinal);
            foreach (FamilyInstance task in tasks.Values)
            {
                foreach (string key in KeysOf(task)) index[key] = task;
            }
            return index;
        }

        /// <summary>
        /// Candidates whose key has a cube get HasTask and Approved; a single-key cube whose sizes
        /// differ by more than 1 mm or whose centre is more than 5 mm away is Stale.
        /// </summary>
        public static void MarkExisting(Dictionary<string, FamilyInstance> tasks, IList<OpeningCandidate> candidates)
        {
            tasks = ByKey(tasks);
            foreach (OpeningCandidate candidate in candidates)
            {
                FamilyInstance task;
                if (candidate.Key == null || !tasks.TryGetValue(candidate.Key, out task)) continue;
                candidate.HasTask = true;
                candidate.Approved = IsApproved(task);
                candidate.Merged = KeysOf(task).Count > 1;
                candidate.Stale = !candidate.Merged && OutOfPlace(task, candidate);
            }
        }

        public static List<FamilyInstance> Orphans(Document doc, IList<OpeningCandidate> candidates)
        {
            return Orphans(ExistingTasks(doc), candidates);
        }

        /// <summary>Unapproved cubes none of whose keys belongs to a candidate.</summary>
        public static List<FamilyInstance> Orphans(Dictionary<string, FamilyInstance> tasks, IList<OpeningCandidate> candidates)
        {
            var keys = new HashSet<string>(candidates.Where(c => c.Key != null).Select(c => c.Key), StringComparer.Ordinal);
            return tasks.Values.Where(task => !IsApproved(task) && !KeysOf(task).Any(keys.Contains)).ToList();
        }

        /// <summary>
        /// Creates a cube for each candidate without one and rewrites unapproved ones that are
        /// stale; approved cubes are skipped, merged ones left as they are. Round candidates take the round family, the others
        /// the rectangular one; with one of them null the other serves all.
        /// </summary>
        public static SyncReport Place(Document doc, IList<OpeningCandidate> candidates, FamilySymbol rectangular, FamilySymbol round, OpeningSettings settings)
        {
            var result = new SyncReport();
            Dictionary<string, FamilyInstance> tasks = ByKey(ExistingTasks(doc));
            using (Transaction t = ApiContext.Begin(doc, "Задание на отверстия"))
            {
                foreach (OpeningCandidate candidate in candidates)
                {
                    try
                    {
                        FamilyInstance task;
                        if (candidate.Key != null && tasks.TryGetValue(candidate.Key, out task))
                        {
                            if (IsApproved(task)) { result.Skipped++; continue; }
                            if (KeysOf(task).Count > 1 || !OutOfPlace(task, candidate)) { result.Unchanged++; continue; }
                            doc.Delete(task.Id);
                            result.Updated++;
                        }
                        else result.Created++;
                        FamilySymbol symbol = candidate.Shape == ProfileShape.Round ? round ?? rectangular : rectangular ?? round;
                        if (!symbol.IsActive) symbol.Activate();
                        FamilyInstance cube = doc.Create.NewFamilyInstance(candidate.Center, symbol, StructuralType.NonStructural);
                        if (!Steep(candidate))
                        {
                            double angle = Math.Atan2(candidate.Direction.Y, candidate.Direction.X);
                            ElementTransformUtils.RotateElement(doc, cube.Id, Line.CreateBound(candidate.Center, candidate.Center + XYZ.BasisZ), angle);
                        }
                        foreach (KeyValuePair<string, double> size in Sizes(cube, candidate)) SetValue(cube, size.Key, size.Value);
                        SetValue(cube, ParameterNames.Key, candidate.Key);
                        SetValue(cube, ParameterNames.Status, ParameterNames.StatusNew);
                        SetValue(cube, ParameterNames.SectionFrom, settings.Section);
                        SetValue(cube, ParameterNames.Author, settings.Author);
                    }
                    catch (Exception ex)
                    {
                        result.Failures.Add(RevitErrors.Line(candidate.Display, ex));
                    }
                }
                Commit(t, result);
            }
            return result;
        }

        /// <summary>Deletes the cubes; Created counts those deleted.</summary>
        public static SyncReport Remove(Document doc, IList<FamilyInstance> cubes)
        {
            var result = new SyncReport();
            using (Transaction t = ApiContext.Begin(doc, "Удалить кубики без пересечения"))
            {
                foreach (FamilyInstance cube in cubes)
                {
                    try
                    {
                        doc.Delete(cube.Id);
                        result.Created++;
                    }
                    catch (Exception ex)
                    {
                        result.Failures.Add(RevitErrors.Line(cube.Name, ex));
                    }
                }
                Commit(t, result);
            }
            return result;
        }

        /// <summary>A refused commit leaves nothing done: the counts are cleared and the cause is the failure.</summary>
        internal static void Commit(Transaction t, SyncReport result)
        {
            string cause;
            if (ApiContext.Commit(t, out cause)) return;
            result.Created = result.Updated = result.Skipped = result.Unchanged = 0;
            result.Failures.Insert(0, ApiContext.RolledBack("Модель не изменена.", cause));
        }

        internal static List<string> KeysOf(Element element)
        {
            return Text(element, ParameterNames.Key).Split(KeySeparator).Select(k => k.Trim()).Where(k => k.Length > 0).Distinct().ToList();
        }

        internal static bool IsApproved(Element element)
        {
            return Text(element, ParameterNames.Status) == ParameterNames.StatusApproved;
        }

        internal static string Text(Element element, string name)
        {
            Parameter p = element.LookupParameter(name);
            return p == null ? string.Empty : p.AsString() ?? string.Empty;
        }

        internal static void SetValue(Element element, string name, object value)
        {
            Parameter p = element.LookupParameter(name);
            if (p == null || p.IsReadOnly || value == null) return;
            if (value is double) p.Set((double)value);
            else if (value is int) p.Set((int)value);
            else p.Set((string)value);
        }

        private static bool Steep(OpeningCandidate candidate)
        {
            return Math.Abs(candidate.Direction.Z) > 0.7;
        }

        /// <summary>The size parameters the cube's family has, with the candidate's values.</summary>
        private static Dictionary<string, double> Sizes(FamilyInstance cube, OpeningCandidate candidate)
        {
            bool round = candidate.Shape == ProfileShape.Round;
            double width = round ? candidate.Diameter : candidate.Width;
            double height = round ? candidate.Diameter : candidate.Height;
            var sizes = new Dictionary<string, double>();
            if (cube.LookupParameter(ParameterNames.Width) == null)
            {
                sizes[ParameterNames.Diameter] = Math.Max(width, height);
                sizes[ParameterNames.Depth] = candidate.Depth;
                return sizes;
            }
            bool steep = Steep(candidate);
            sizes[ParameterNames.Width] = width;
            sizes[ParameterNames.Height] = steep ? candidate.Depth : height;
            sizes[ParameterNames.Depth] = steep ? height : candidate.Depth;
            return sizes;
        }

        private static bool OutOfPlace(FamilyInstance task, OpeningCandidate candidate)
        {
            foreach (KeyValuePair<string, double> size in Sizes(task, candidate))
            {
                Parameter p = task.LookupParameter(size.Key);
                if (p != null && Math.Abs(p.AsDouble() - size.Value) > SizeTolerance) return true;
            }
            LocationPoint location = task.Location as LocationPoint;
            return candidate.Center != null && (location == null || location.Point.DistanceTo(candidate.Center) > PlaceTolerance);
        }
    }
}

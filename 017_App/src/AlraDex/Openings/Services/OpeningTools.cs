using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using AlraDex.Core;
using App.Model;
using Imaging;

namespace AlraDex.Openings.Services
{
    /// <summary>
    /// Work on cubes already placed: merging neighbours, copying approved ones into the structural
    /// model, cutting openings there. The structure a cube stands in is the middle part of its key
    /// (route|structure|segment), the structure's UniqueId.
    /// </summary>
    public static class OpeningTools
    {
        private const double FeetPerMm = 1.0 / 304.8;

        /// <summary>The cube's model box for grouping, or null when it has none.</summary>
        public static MergeBox MergeBoxOf(FamilyInstance instance, int index)
        {
            BoundingBoxXYZ box = instance == null ? null : instance.get_BoundingBox(null);
            if (box == null) return null;
            return new MergeBox
            {
                MinX = box.Min.X, MinY = box.Min.Y, MinZ = box.Min.Z,
                MaxX = box.Max.X, MaxY = box.Max.Y, MaxZ = box.Max.Z,
                Host = HostOf(instance),
                Approved = OpeningPlacer.IsApproved(instance),
                Index = index
            };
        }

        /// <summary>
        /// Each group that MergePlan forms within gapMm becomes one rectangular cube over the
        /// group's box, holding all their keys; the group's cubes are deleted. Created counts groups.
        /// </summary>
        public static SyncReport Merge(Document doc, IList<FamilyInstance> instances, double gapMm)
        {
            var result = new SyncReport();
            List<MergeBox> boxes = instances.Select((instance, i) => MergeBoxOf(instance, i)).Where(b => b != null).ToList();
            List<List<int>> groups = MergePlan.Groups(boxes, gapMm * FeetPerMm);
            if (groups.Count == 0) return result;
            using (Transaction t = ApiContext.Begin(doc, "Объединить кубики"))
            {
                foreach (List<int> group in groups)
                {
                    List<FamilyInstance> cubes = group.Select(i => instances[i]).ToList();
                    try
                    {
                        FamilySymbol symbol = cubes.Select(c => doc.GetElement(c.GetTypeId()) as FamilySymbol)
                            .FirstOrDefault(s => s != null && s.LookupParameter(ParameterNames.Width) != null);
                        if (symbol == null) throw new InvalidOperationException("среди них нет прямоугольного кубика");
                        MergeBox all = group.Select(i => boxes.First(b => b.Index == i)).Aggregate(MergeBox.Union);
                        XYZ center = new XYZ((all.MinX + all.MaxX) / 2, (all.MinY + all.MaxY) / 2, (all.MinZ + all.MaxZ) / 2);
                        FamilyInstance merged = doc.Create.NewFamilyInstance(center, symbol, StructuralType.NonStructural);
                        OpeningPlacer.SetValue(merged, ParameterNames.Depth, all.MaxX - all.MinX);
                        OpeningPlacer.SetValue(merged, ParameterNames.Width, all.MaxY - all.MinY);
                        OpeningPlacer.SetValue(merged, ParameterNames.Height, all.MaxZ - all.MinZ);
                        OpeningPlacer.SetValue(merged, ParameterNames.Key, string.Join(OpeningPlacer.KeySeparator.ToString(), cubes.SelectMany(OpeningPlacer.KeysOf).Distinct()));
                        OpeningPlacer.SetValue(merged, ParameterNames.Status, ParameterNames.StatusNew);
                        OpeningPlacer.SetValue(merged, ParameterNames.SectionFrom, OpeningPlacer.Text(cubes[0], ParameterNames.SectionFrom));
                        OpeningPlacer.SetValue(merged, ParameterNames.Author, OpeningPlacer.Text(cubes[0], ParameterNames.Author));
                        doc.Delete(cubes.Select(c => c.Id).ToList());
                        result.Created++;
                    }
                    catch (Exception ex)
                    {
                        result.Failures.Add(RevitErrors.Line(string.Join(", ", cubes.Select(c => c.Id.ToString())), ex));
                    }
                }
                OpeningPlacer.Commit(t, result);
            }
            return result;
        }

        /// <summary>
        /// Copies the approved cubes of every loaded link into doc, placed by the link's transform.
        /// A cube with a key that doc already holds is skipped. Created counts copies.
        /// </summary>
        public static SyncReport CopyApproved(Document doc)
        {
            var result = new SyncReport();
            Dictionary<string, FamilyInstance> here = OpeningPlacer.ByKey(OpeningPlacer.ExistingTasks(doc));
            var options = new CopyPasteOptions();
            options.SetDuplicateTypeNamesHandler(new DestinationTypes());
            using (Transaction t = ApiContext.Begin(doc, "Перенести согласованные кубики"))
            {
                foreach (RevitLinkInstance link in new FilteredElementCollector(doc).OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>())
                {
                    Document linked = link.GetLinkDocument();
                    if (linked == null) continue;
                    foreach (FamilyInstance cube in OpeningPlacer.ExistingTasks(linked).Values.Where(OpeningPlacer.IsApproved))
                    {
                        List<string> keys = OpeningPlacer.KeysOf(cube);
                        if (keys.Any(here.ContainsKey)) { result.Skipped++; continue; }
                        try
                        {
                            ElementTransformUtils.CopyElements(linked, new List<ElementId> { cube.Id }, doc, link.GetTotalTransform(), options);
                            foreach (string key in keys) here[key] = cube;
                            result.Created++;
                        }
                        catch (Exception ex)
                        {
                            result.Failures.Add(RevitErrors.Line(OpeningPlacer.Text(cube, ParameterNames.Key), ex));
                        }
                    }
                }
                OpeningPlacer.Commit(t, result);
            }
            return result;
        }

        /// <summary>
        /// Each approved cube of doc cuts its structure (found by the key's UniqueId) and is marked
        /// «Вырезано»; cubes already cut are skipped. Created counts cuts.
        /// </summary>
        public static SyncReport Cut(Document doc)
        {
            var result = new SyncReport();
            using (Transaction t = ApiContext.Begin(doc, "Вырезать проёмы"))
            {
                foreach (FamilyInstance cube in OpeningPlacer.ExistingTasks(doc).Values)
                {
                    string status = OpeningPlacer.Text(cube, ParameterNames.Status);
                    if (status == ParameterNames.StatusCut) { result.Skipped++; continue; }
                    if (status != ParameterNames.StatusApproved) continue;
                    string host = HostOf(cube);
                    try
                    {
                        Element structure = host == null ? null : doc.GetElement(host);
                        if (structure == null) throw new InvalidOperationException("конструкции нет в этой модели");
                        if (!InstanceVoidCutUtils.CanBeCutWithVoid(structure)) throw new InvalidOperationException("«" + structure.Name + "» не режется кубиком");
                        if (!InstanceVoidCutUtils.GetElementsBeingCut(cube).Contains(structure.Id)) InstanceVoidCutUtils.AddInstanceVoidCut(doc, structure, cube);
                        OpeningPlacer.SetValue(cube, ParameterNames.Status, ParameterNames.StatusCut);
                        OpeningPlacer.SetValue(cube, ParameterNames.Cut, 1);
                        result.Created++;
                    }
                    catch (Exception ex)
                    {
                        result.Failures.Add(RevitErrors.Line(OpeningPlacer.Text(cube, ParameterNames.Key), ex));
                    }
                }
                OpeningPlacer.Commit(t, result);
            }
            return result;
        }

        /// <summary>The text with the count of failures and the first ten of them.</summary>
        public static string WithFailures(string text, SyncReport result)
        {
            if (result.Failures.Count == 0) return text;
            return text + "\nНе удалось: " + result.Failures.Count + "\n\n" + string.Join("\n", result.Failures.Take(10));
        }

        private static string HostOf(Element cube)
        {
            string key = OpeningPlacer.KeysOf(cube).FirstOrDefault();
            string[] parts = key == null ? new string[0] : key.Split('|');
            return parts.Length > 1 && parts[1].Length > 0 ? parts[1] : null;
        }

        /// <summary>Types of the same name already in the model are kept.</summary>
        private sealed class DestinationTypes : IDuplicateTypeNamesHandler
        {
            public DuplicateTypeAction OnDuplicateTypeNamesFound(DuplicateTypeNamesHandlerArgs args)
            {
                return DuplicateTypeAction.UseDestinationTypes;
            }
        }
    }
}

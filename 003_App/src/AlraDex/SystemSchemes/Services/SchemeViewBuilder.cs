namespace AlraDex.SystemSchemes.Services
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Autodesk.Revit.DB;
    using AlraDex.Core;
    using AlraDex.Core.Elements;
    using AlraDex.SystemSchemes.Models;

    /// <summary>
    /// Строит схемы: на каждую отмеченную строку свой изометрический 3D-вид с её именем,
    /// рамкой по габаритам её элементов с запасом и только её элементами на виде.
    /// </summary>
    public static class SchemeViewBuilder
    {
        public static SchemeReport Build(Document doc, SchemeKind kind, IList<SchemeTarget> targets, double marginMm)
        {
            SchemeReport report = new SchemeReport();
            // Without a 3D view type nothing can be made, so that is told once, not per system.
            if (ElementViewService.FindView3DType(doc) == null)
            {
                report.Failures.Add("В проекте нет типа 3D-вида: создать вид не из чего.");
                return report;
            }

            foreach (SchemeTarget target in targets)
            {
                string name = ElementViewService.SafeViewName(target.Name, "Схема: " + SchemeCategories.Word(kind));
                // One transaction per view, so a failed system leaves the others built.
                using (Transaction tx = ApiContext.Begin(doc, "AlraDex: схема «" + name + "»"))
                {
                    bool created;
                    try
                    {
                        created = Place(doc, target, name, marginMm);
                    }
                    catch (Exception exc)
                    {
                        tx.RollBack();
                        report.Failures.Add(RevitErrors.Line(name, exc));
                        continue;
                    }

                    string cause;
                    if (!ApiContext.Commit(tx, out cause))
                    {
                        report.Failures.Add(RevitErrors.Line(name, ApiContext.RolledBack("Revit отменил изменения.", cause)));
                        continue;
                    }
                    (created ? report.Created : report.Updated).Add(name);
                }
            }
            return report;
        }

        /// <summary>Вид с таким именем обновляется, иначе создаётся. True, если вид новый.</summary>
        private static bool Place(Document doc, SchemeTarget target, string name, double marginMm)
        {
            List<Element> own = target.Ids.Distinct().Select(doc.GetElement).Where(e => e != null).ToList();
            BoundingBoxXYZ box = ElementViewService.BuildBox(own.Select(e => e.get_BoundingBox(null)), null, marginMm);
            if (box == null)
            {
                throw new InvalidOperationException("у элементов нет габаритов, рамку строить не по чему.");
            }

            View3D view = ElementViewService.FindView3D(doc, name);
            bool created = view == null;
            if (created)
            {
                view = ElementViewService.CreateIsometric(doc, name, true);
            }
            ElementViewService.ResetView(view);
            view.IsSectionBoxActive = true;
            view.SetSectionBox(box);

            // An updated view may hide elements that have since joined the system; they come back.
            List<ElementId> back = own.Where(e => e.IsHidden(view)).Select(e => e.Id).ToList();
            if (back.Count > 0)
            {
                view.UnhideElements(back);
            }
            HashSet<ElementId> keep = new HashSet<ElementId>(own.Select(e => e.Id));
            List<ElementId> others = new FilteredElementCollector(doc, view.Id)
                .WhereElementIsNotElementType()
                .Where(e => !keep.Contains(e.Id) && e.CanBeHidden(view))
                .Select(e => e.Id)
                .ToList();
            if (others.Count > 0)
            {
                view.HideElements(others);
            }
            return created;
        }
    }
}

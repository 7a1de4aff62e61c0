using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using AlraDex.Core;
using AlraDex.Core.Elements;
using App.Reporting;

namespace AlraDex.Materials.Services
{
    /// <summary>Правки материалов: каждая одной транзакцией, отказы Revit собираются в итог.</summary>
    public static partial class MaterialCatalog
    {
        public static MaterialOpResult Rename(Document doc, ElementId materialId, string name)
        {
            return Edit(doc, "AlraDex: переименование материала", result =>
            {
                Element material = doc.GetElement(materialId);
                try
                {
                    material.Name = name;
                    result.Done++;
                    result.Affected.Add(materialId);
                }
                catch (Exception ex)
                {
                    result.Failures.Add("«" + name + "»: " + RevitErrors.Explain(ex));
                }
            });
        }

        public static MaterialOpResult Duplicate(Document doc, ElementId materialId, string name)
        {
            return Edit(doc, "AlraDex: копия материала", result =>
            {
                try
                {
                    Material copy = ((Material)doc.GetElement(materialId)).Duplicate(name);
                    result.Done++;
                    result.Created = copy.Id;
                    result.Affected.Add(copy.Id);
                }
                catch (Exception ex)
                {
                    result.Failures.Add("«" + name + "»: " + RevitErrors.Explain(ex));
                }
            });
        }

        /// <summary>
        /// Ставит материал <paramref name="toId"/> вместо <paramref name="fromId"/> в параметрах элементов и
        /// типов и в слоях составных конструкций. Занятые другим пользователем элементы пропускаются;
        /// экземпляр, чей материал задан типом, меняется вместе с типом.
        /// </summary>
        public static MaterialOpResult Replace(Document doc, ElementId fromId, ElementId toId)
        {
            ElementSelection plan = PlanMaterialReplacement(doc, new[] { fromId }, toId);
            return Edit(doc, "AlraDex: замена материала", result =>
            {
                result.Busy = plan.Busy;
                result.Skipped = plan.Busy;
                result.Failures.AddRange(plan.BusyLines);
                var from = new HashSet<ElementId>(plan.From);
                var changedTypes = new HashSet<ElementId>();
                // The plan lists types first, so an instance knows whether its type was just changed.
                foreach (Element e in plan.Free)
                {
                    bool readOnly = false;
                    bool changed = ReplaceParameterMaterials(e, from, toId, ref readOnly);
                    changed = ReplaceLayerMaterials(e as HostObjAttributes, from, toId) || changed;
                    if (changed)
                    {
                        result.Done++;
                        result.Affected.Add(e.Id);
                        if (e is ElementType)
                        {
                            changedTypes.Add(e.Id);
                        }
                    }
                    else if (!(e is ElementType) && changedTypes.Contains(e.GetTypeId()))
                    {
                        result.ViaType++;
                        result.Affected.Add(e.Id);
                    }
                    else
                    {
                        result.NotChanged++;
                    }
                }
            });
        }

        /// <summary>Удаляет материалы; те, что Revit удалить не дал, перечисляются в итоге.</summary>
        public static MaterialOpResult DeleteUnused(Document doc, IEnumerable<ElementId> materialIds)
        {
            return Edit(doc, "AlraDex: удаление неиспользуемых материалов", result =>
            {
                foreach (ElementId id in materialIds)
                {
                    string name = doc.GetElement(id) == null ? ElementIds.Text(id) : doc.GetElement(id).Name;
                    try
                    {
                        doc.Delete(id);
                        result.Done++;
                        result.Affected.Add(id);
                    }
                    catch (Exception ex)
                    {
                        result.Skipped++;
                        result.Failures.Add("«" + name + "»: " + RevitErrors.Explain(ex));
                    }
                }
            });
        }

        /// <summary>
        /// Runs the edit in one transaction. When Revit rolls it back, nothing counts as done and the
        /// reason is the last failure line.
        /// </summary>
        private static MaterialOpResult Edit(Document doc, string what, Action<MaterialOpResult> work)
        {
            var result = new MaterialOpResult();
            using (Transaction tx = ApiContext.Begin(doc, what))
            {
                work(result);
                string error;
                if (!ApiContext.Commit(tx, out error))
                {
                    result.Done = 0;
                    result.ViaType = 0;
                    result.Affected.Clear();
                    result.Failures.Add(ApiContext.RolledBack("Revit отменил правку, модель не изменена.", error));
                }
            }
            return result;
        }
    }
}

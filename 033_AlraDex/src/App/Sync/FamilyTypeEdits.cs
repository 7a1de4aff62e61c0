using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using AlraDex.Core;
using AlraDex.Core.Elements;

namespace App.Sync
{
    /// <summary>The edits of the type manager: each runs in one transaction and reports per element.</summary>
    public static partial class FamilyPurger
    {
        public static PurgeSummary Rename(Document doc, ElementId typeId, string name)
        {
            return Edit(doc, "AlraDex: переименование типоразмера", result =>
            {
                if (doc.GetElement(typeId) is ElementType type) Try(result, Describe(type), () => type.Name = name);
                else result.Skipped++;
            });
        }

        public static PurgeSummary Duplicate(Document doc, ElementId typeId, string name)
        {
            return Edit(doc, "AlraDex: копия типоразмера", result =>
            {
                if (doc.GetElement(typeId) is ElementType type) Try(result, Describe(type), () => result.Created = type.Duplicate(name).Id);
                else result.Skipped++;
            });
        }

        /// <summary>Gives every instance of one type the other; Affected lists the instances moved.</summary>
        public static PurgeSummary Replace(Document doc, ElementId fromTypeId, ElementId toTypeId)
        {
            return Edit(doc, "AlraDex: замена типоразмера", result =>
            {
                foreach (ElementId id in FindInstanceIds(doc, fromTypeId))
                {
                    Element element = doc.GetElement(id);
                    if (Try(result, "Id " + ElementIds.Text(id), () => element.ChangeTypeId(toTypeId))) result.Affected.Add(id);
                }
            });
        }

        /// <summary>Deletes the types; one that Revit keeps stays and is reported, one already gone is skipped.</summary>
        public static PurgeSummary DeleteUnused(Document doc, IEnumerable<ElementId> typeIds)
        {
            return Edit(doc, "AlraDex: удаление неиспользуемых типоразмеров", result =>
            {
                foreach (ElementId id in typeIds)
                {
                    if (doc.GetElement(id) is ElementType type) Try(result, Describe(type), () => doc.Delete(id));
                    else result.Skipped++;
                }
            });
        }

        // A commit that Revit refuses leaves nothing done: the counts are cleared and the reason added.
        static PurgeSummary Edit(Document doc, string name, Action<PurgeSummary> edit)
        {
            var result = new PurgeSummary();
            using (Transaction tx = ApiContext.Begin(doc, name))
            {
                edit(result);
                string error;
                if (!ApiContext.Commit(tx, out error))
                {
                    result.Done = 0;
                    result.Created = null;
                    result.Affected.Clear();
                    result.Failures.Add(ApiContext.RolledBack("Revit отменил правку, модель не изменена.", error));
                }
            }
            return result;
        }

        // One element's edit; a refusal is reported under what and the others go on.
        static bool Try(PurgeSummary result, string what, Action edit)
        {
            try
            {
                edit();
                result.Done++;
                return true;
            }
            catch (Exception ex)
            {
                result.Failures.Add(what + ": " + RevitErrors.Explain(ex));
                return false;
            }
        }

        static string Describe(ElementType type) => BuildFamilyItem(type, null).Display;
    }
}

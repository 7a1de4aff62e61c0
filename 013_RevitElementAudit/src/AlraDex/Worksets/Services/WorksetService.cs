using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using AlraDex.Core;
using AlraDex.Core.Elements;
using RevitElementAudit;

namespace AlraDex.Worksets.Services
{
    /// <summary>
    /// The write side: each call is one transaction in the model; what Revit refuses is listed in the
    /// result, item by item, and a commit that Revit rolls back undoes the whole call.
    /// </summary>
    public static partial class WorksetService
    {
        public static WorksetOpResult Create(Document doc, IEnumerable<string> names)
        {
            return Edit(doc, "AlraDex: создание рабочих наборов", res =>
            {
                foreach (string name in names)
                {
                    if (!WorksetTable.IsWorksetNameUnique(doc, name))
                    {
                        res.Failures.Add("«" + name + "»: набор с таким именем уже есть");
                        continue;
                    }
                    Try(res, "«" + name + "»", () => Workset.Create(doc, name));
                }
            });
        }

        public static WorksetOpResult Rename(Document doc, WorksetId id, string name)
        {
            return Edit(doc, "AlraDex: переименование рабочего набора", res =>
            {
                if (!WorksetTable.IsWorksetNameUnique(doc, name))
                {
                    res.Failures.Add("«" + name + "»: набор с таким именем уже есть");
                    return;
                }
                Try(res, "«" + name + "»", () => WorksetTable.RenameWorkset(doc, id, name));
            });
        }

        public static WorksetOpResult SetVisibleInNewViews(Document doc, IEnumerable<KeyValuePair<WorksetId, bool>> values)
        {
            return Edit(doc, "AlraDex: видимость рабочих наборов", res =>
            {
                WorksetDefaultVisibilitySettings settings = WorksetDefaultVisibilitySettings.GetWorksetDefaultVisibilitySettings(doc);
                foreach (KeyValuePair<WorksetId, bool> value in values)
                {
                    Try(res, "«" + NameOf(doc, value.Key) + "»", () => settings.SetWorksetVisibility(value.Key, value.Value));
                }
            });
        }

        public static WorksetOpResult SetActive(Document doc, WorksetId id)
        {
            return Edit(doc, "AlraDex: активный рабочий набор", res =>
                Try(res, "«" + NameOf(doc, id) + "»", () => doc.GetWorksetTable().SetActiveWorksetId(id)));
        }

        /// <summary>
        /// Deletes the set, its elements moved into <paramref name="reserve"/>. A set that another user
        /// holds is refused; one nobody holds is taken first, waiting at most AccessPolicy.Patience for
        /// the central model.
        /// </summary>
        public static WorksetOpResult Delete(Document doc, WorksetId id, WorksetId reserve)
        {
            var res = new WorksetOpResult();
            string name = NameOf(doc, id);
            bool editable, heldByOther;
            string owner;
            GetWorksetStatus(doc, id, out editable, out heldByOther, out owner);
            StepResult access = AccessPolicy.EvaluateAccess(name, editable, heldByOther, owner);
            if (access.Step == ConflictChoice.Refuse)
            {
                res.Failures.Add(access.Refusal);
                return res;
            }
            if (access.Step == ConflictChoice.Ask)
            {
                var timer = new AccessPolicy.WaitTimer(() => DateTime.UtcNow, AccessPolicy.Patience);
                var options = new TransactWithCentralOptions();
                options.SetLockCallback(new LockWaitCallback(timer));
                bool taken;
                try { taken = WorksharingUtils.CheckoutWorksets(doc, new List<WorksetId> { id }, options).Contains(id); }
                catch { taken = false; }
                if (!taken)
                {
                    GetWorksetStatus(doc, id, out editable, out heldByOther, out owner);
                    res.Failures.Add(AccessPolicy.BuildMessage(name, false, timer.GaveUp, owner));
                    return res;
                }
            }
            if (!CanDeleteWorkset(doc, id, reserve))
            {
                res.Failures.Add("Revit не даёт удалить набор «" + name + "».");
                return res;
            }
            return Edit(doc, "AlraDex: удаление рабочего набора", r => Try(r, "«" + name + "»", () =>
                WorksetTable.DeleteWorkset(doc, id, new DeleteWorksetSettings(DeleteWorksetOption.MoveElementsToWorkset, reserve))));
        }

        /// <summary>Moves the elements into the set through their workset parameter; those already there are counted apart.</summary>
        public static WorksetOpResult MoveElements(Document doc, ICollection<ElementId> ids, WorksetId target)
        {
            return Edit(doc, "AlraDex: перенос элементов в рабочий набор", res =>
            {
                foreach (ElementId id in ids)
                {
                    Element e = doc.GetElement(id);
                    string what = "элемент " + ElementIds.Number(id);
                    Parameter p = e == null ? null : e.get_Parameter(BuiltInParameter.ELEM_PARTITION_PARAM);
                    if (p == null || p.IsReadOnly)
                    {
                        res.Failures.Add(what + ": его набор не меняется");
                    }
                    else if (e.WorksetId == target)
                    {
                        res.Already++;
                    }
                    else
                    {
                        Try(res, what, () => p.Set(target.IntegerValue));
                    }
                }
            });
        }

        private static string NameOf(Document doc, WorksetId id)
        {
            Workset workset = doc.GetWorksetTable().GetWorkset(id);
            return workset == null ? id.IntegerValue.ToString() : workset.Name;
        }

        /// <summary>One item's step: counted as done, or listed with what Revit said.</summary>
        private static void Try(WorksetOpResult res, string what, Action step)
        {
            try
            {
                step();
                res.Done++;
            }
            catch (Exception ex)
            {
                res.Failures.Add(RevitErrors.Line(what, ex));
            }
        }

        private static WorksetOpResult Edit(Document doc, string title, Action<WorksetOpResult> work)
        {
            var res = new WorksetOpResult();
            using (Transaction tx = ApiContext.Begin(doc, title))
            {
                work(res);
                string error;
                if (!ApiContext.Commit(tx, out error))
                {
                    res.Done = 0;
                    res.Failures.Add(ApiContext.RolledBack("Revit отменил правку, модель не изменена.", error));
                }
            }
            return res;
        }
    }
}

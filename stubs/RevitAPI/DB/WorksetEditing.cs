// Stand-in for Revit's API: a plain in-memory model, not Revit.
// Worksets made, renamed, deleted and taken; the active workset and the visibility of worksets in new
// views. Host-side set-up: `doc.GetWorksetTable().SetActiveWorksetId(id)`; a workset whose `Owner` is
// another user cannot be taken. The central model is never locked here, so the lock callback is not asked.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class WorksetTable
    {
        private WorksetId _active = WorksetId.InvalidWorksetId;

        internal readonly Dictionary<WorksetId, bool> Visibility = new Dictionary<WorksetId, bool>();

        public WorksetId GetActiveWorksetId() => _active;

        public void SetActiveWorksetId(WorksetId id)
        {
            if (GetWorkset(id) == null)
            {
                throw new Autodesk.Revit.Exceptions.ArgumentException("The workset does not exist.");
            }

            _active = id;
        }

        private static IEnumerable<Workset> UserWorksets(Document doc) => doc.GetWorksetTable().All.Where(w => w.Kind == WorksetKind.UserWorkset);

        public static bool IsWorksetNameUnique(Document doc, string name) => !UserWorksets(doc).Any(w => w.Name == name);

        public static void RenameWorkset(Document doc, WorksetId id, string name)
        {
            Workset workset = doc.GetWorksetTable().GetWorkset(id) ?? throw new Autodesk.Revit.Exceptions.ArgumentException("The workset does not exist.");
            if (workset.Name != name && !IsWorksetNameUnique(doc, name))
            {
                throw new Autodesk.Revit.Exceptions.ArgumentException("The name is already in use.");
            }

            workset.Name = name;
        }

        /// <summary>A user workset that is not the last one; its elements may go only to another user workset.</summary>
        public static bool CanDeleteWorkset(Document doc, WorksetId id, DeleteWorksetSettings settings)
        {
            List<Workset> user = UserWorksets(doc).ToList();
            if (!user.Any(w => w.Id == id) || user.Count < 2)
            {
                return false;
            }

            return settings.DeleteOption == DeleteWorksetOption.DeleteAllElements
                || (settings.WorksetId != id && user.Any(w => w.Id == settings.WorksetId));
        }

        public static void DeleteWorkset(Document doc, WorksetId id, DeleteWorksetSettings settings)
        {
            if (!CanDeleteWorkset(doc, id, settings))
            {
                throw new Autodesk.Revit.Exceptions.ArgumentException("The workset cannot be deleted.");
            }

            List<Element> elements = doc.Elements.Where(e => e.WorksetId == id).ToList();
            if (settings.DeleteOption == DeleteWorksetOption.DeleteAllElements)
            {
                doc.Delete(elements.Select(e => e.Id).ToList());
            }
            else
            {
                foreach (Element element in elements)
                {
                    element.WorksetId = settings.WorksetId;
                    element.get_Parameter(BuiltInParameter.ELEM_PARTITION_PARAM)?.Store(settings.WorksetId.IntegerValue);
                }
            }

            WorksetTable table = doc.GetWorksetTable();
            table._worksets.Remove(id);
            table.Visibility.Remove(id);
        }
    }

    public partial class Workset
    {
        /// <summary>A new open user workset, taken by its maker; needs an open transaction and a free name.</summary>
        public static Workset Create(Document doc, string name)
        {
            doc.CheckModifiable();

            if (string.IsNullOrWhiteSpace(name) || !WorksetTable.IsWorksetNameUnique(doc, name))
            {
                throw new Autodesk.Revit.Exceptions.ArgumentException("The name is empty or already in use.");
            }

            WorksetTable table = doc.GetWorksetTable();
            int next = table.All.Select(w => w.Id.IntegerValue).DefaultIfEmpty(0).Max() + 1;
            var workset = new Workset(new WorksetId(next), name) { Owner = doc.Application?.Username ?? string.Empty, IsEditable = true };
            table.Add(workset);
            return workset;
        }
    }

    public enum DeleteWorksetOption
    {
        DeleteAllElements,
        MoveElementsToWorkset,
    }

    public class DeleteWorksetSettings
    {
        public DeleteWorksetSettings(DeleteWorksetOption option, WorksetId worksetId)
        {
            DeleteOption = option;
            WorksetId = worksetId;
        }

        public DeleteWorksetOption DeleteOption { get; }

        public WorksetId WorksetId { get; }
    }

    /// <summary>Whether each workset is shown in views that have no setting of their own (shown unless set).</summary>
    public class WorksetDefaultVisibilitySettings
    {
        private readonly WorksetTable _table;

        private WorksetDefaultVisibilitySettings(WorksetTable table)
        {
            _table = table;
        }

        public static WorksetDefaultVisibilitySettings GetWorksetDefaultVisibilitySettings(Document doc) => new WorksetDefaultVisibilitySettings(doc.GetWorksetTable());

        public bool IsWorksetVisible(WorksetId id) => !_table.Visibility.TryGetValue(id, out bool visible) || visible;

        public void SetWorksetVisibility(WorksetId id, bool visible)
        {
            if (_table.GetWorkset(id) == null)
            {
                throw new Autodesk.Revit.Exceptions.ArgumentException("The workset does not exist.");
            }

            _table.Visibility[id] = visible;
        }
    }

    /// <summary>Elements of one workset.</summary>
    public class ElementWorksetFilter : ElementFilter
    {
        private readonly WorksetId _id;

        public ElementWorksetFilter(WorksetId id)
        {
            _id = id;
        }

        public override bool PassesFilter(Element element) => element.WorksetId == _id;
    }

    /// <summary>Elements that the view owns; inverted, those it does not.</summary>
    public class ElementOwnerViewFilter : ElementFilter
    {
        private readonly ElementId _view;
        private readonly bool _inverted;

        public ElementOwnerViewFilter(ElementId viewId)
            : this(viewId, false)
        {
        }

        public ElementOwnerViewFilter(ElementId viewId, bool inverted)
        {
            _view = viewId;
            _inverted = inverted;
        }

        public override bool PassesFilter(Element element) => (element.OwnerViewId == _view) != _inverted;
    }

    public interface ICentralLockedCallback
    {
        bool ShouldWaitForLockAvailability();
    }

    public class TransactWithCentralOptions
    {
        public ICentralLockedCallback LockCallback { get; private set; }

        public void SetLockCallback(ICentralLockedCallback callback) => LockCallback = callback;
    }

    public static partial class WorksharingUtils
    {
        /// <summary>Takes each workset that no other user has; returns the ones the current user now has.</summary>
        public static ISet<WorksetId> CheckoutWorksets(Document doc, ICollection<WorksetId> worksetsToCheckout, TransactWithCentralOptions options)
        {
            string user = doc.Application?.Username ?? string.Empty;
            var taken = new HashSet<WorksetId>();
            foreach (WorksetId id in worksetsToCheckout)
            {
                Workset workset = doc.GetWorksetTable().GetWorkset(id);
                if (workset == null || (!string.IsNullOrEmpty(workset.Owner) && workset.Owner != user))
                {
                    continue;
                }

                workset.Owner = user;
                workset.IsEditable = true;
                taken.Add(id);
            }

            return taken;
        }
    }
}

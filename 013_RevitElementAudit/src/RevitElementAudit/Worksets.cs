/*
 * Reads workset state from a workshared Revit document into WorksetInfo rows and answers status,
 * count and delete questions about single worksets. Nearly every API read is wrapped, so a failure
 * yields a default (false, null, -1 or an empty collection) instead of an exception. Owner names
 * are compared to the current user name, ignoring case, to decide HeldByOther. Element counts use
 * -1 for closed worksets or failed reads, which is distinct from 0. LockWaitCallback lets an
 * AccessPolicy.WaitTimer answer Revit's central-lock callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Strings;
using RevitElementAudit;
using Autodesk.Revit.DB;

namespace AlraDex.Worksets.Services
{
    public class WorksetInfo
    {
        public WorksetId Id;
        public string Name;
        public bool IsOpen;
        public bool IsActive;
        public bool VisibleInNewViews;
        public int ElementCount;
        public string Owner;
        public bool IsEditable;
        public bool HeldByOther;
        /// <summary>
        /// Collect sets this to false when counting is skipped, and ElementCount is then -1.
        /// </summary>
        public bool Counted = true;
    }

    public static partial class WorksetService
    {
        public static bool IsWorkshared(Document doc)
        {
            try
            {
                // Any exception while reading IsWorkshared is treated as not workshared.
                return doc != null && doc.IsWorkshared;
            }
            catch
            {
                return false;
            }
        }

        public static List<WorksetInfo> Collect(Document doc, bool countElements = true)
        {
            List<WorksetInfo> set = new List<WorksetInfo>();
            if (!IsWorkshared(doc))
            {
                // A non-workshared or null document gives an empty list, never null.
                return set;
            }

            // If the active id can't be read it stays null, and no row is marked active.
            WorksetId active = null;
            try
            {
                active = doc.GetWorksetTable().GetActiveWorksetId();
            }
            catch
            {
            }

            // When these settings can't be read, the null value makes every row count as visible
            // in new views.
            WorksetDefaultVisibilitySettings visibility = null;
            try
            {
                visibility = WorksetDefaultVisibilitySettings.GetWorksetDefaultVisibilitySettings(doc);
            }
            catch
            {
            }

            // The user name is read once and compared against every workset owner below.
            string account = CurrentUser(doc);

            // Only user worksets are listed.
            List<Workset> userWorksets = new FilteredWorksetCollector(doc)
                .OfKind(WorksetKind.UserWorkset)
                .ToWorksets()
                .ToList();

            foreach (Workset workset in userWorksets)
            {
                WorksetInfo row = new WorksetInfo
                {
                    Id = workset.Id,
                    Name = workset.Name,
                    IsOpen = workset.IsOpen,
                    IsActive = active != null && workset.Id == active,
                    ElementCount = countElements ? CountElements(doc, workset) : -1,
                    Counted = countElements
                };

                try { row.Owner = workset.Owner; } catch { }
                try { row.IsEditable = workset.IsEditable; } catch { }
                // A workset is held by another user when its owner is non-empty and differs from
                // the current user. If the user name couldn't be read (empty), any non-empty owner
                // counts as another user.
                row.HeldByOther = !string.IsNullOrEmpty(row.Owner)
                                  && !string.Equals(row.Owner, account, System.StringComparison.CurrentCultureIgnoreCase);

                try
                {
                    row.VisibleInNewViews = visibility == null || visibility.IsWorksetVisible(workset.Id);
                }
                catch
                {
                    row.VisibleInNewViews = true;
                }

                set.Add(row);
            }

            // Rows are sorted by name, ignoring case under the current culture.
            return set
                .OrderBy(w => w.Name, System.StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }

        private static string CurrentUser(Document doc)
        {
            // A null user name becomes empty, so the owner comparisons never see null.
            try { return doc.Application.Username ?? string.Empty; }
            catch { return string.Empty; }
        }

        // A count that cannot be taken is -1, which is different from 0.
        public static int Count(Document doc, WorksetId id)
        {
            try
            {
                Workset workset = doc.GetWorksetTable().GetWorkset(id);
                // An id with no workset gives -1, the same as a failed count.
                return workset == null ? -1 : CountElements(doc, workset);
            }
            catch
            {
                return -1;
            }
        }

        private static int CountElements(Document doc, Workset workset)
        {
            // Closed worksets return -1 without querying, so callers can tell "not counted" from
            // an empty workset.
            if (!workset.IsOpen)
            {
                return -1;
            }

            try
            {
                // Only non-type elements are counted.
                return new FilteredElementCollector(doc)
                    .WherePasses(new ElementWorksetFilter(workset.Id))
                    .WhereElementIsNotElementType()
                    .GetElementCount();
            }
            catch
            {
                return -1;
            }
        }

        public static bool CanDelete
        {
            // Returns true unconditionally; the check for a particular workset is
            // CanDeleteWorkset.
            get { return true; }
        }

        public static bool CanDeleteWorkset(Document doc, WorksetId worksetId, WorksetId targetId)
        {
            try
            {
                // Asks whether deletion is allowed with the delete-all-elements option and the
                // given target. Any exception is read as not allowed.
                DeleteWorksetSettings settings = new DeleteWorksetSettings(DeleteWorksetOption.DeleteAllElements, targetId);
                return WorksetTable.CanDeleteWorkset(doc, worksetId, settings);
            }
            catch
            {
                return false;
            }
        }

        public static void GetWorksetStatus(Document doc, WorksetId id, out bool isEditable,
                                            out bool heldByOther, out string owner)
        {
            // The outputs are preset, so a missing workset or a failure reports not editable, not
            // held and no owner.
            isEditable = false;
            heldByOther = false;
            owner = null;
            try
            {
                Workset workset = doc.GetWorksetTable().GetWorkset(id);
                if (workset == null)
                {
                    return;
                }

                try { isEditable = workset.IsEditable; } catch { }
                try { owner = workset.Owner; } catch { }
                // Same held-by-other rule as Collect, but the user name is read again on each
                // call.
                heldByOther = !string.IsNullOrEmpty(owner)
                              && !string.Equals(owner, CurrentUser(doc), StringComparison.CurrentCultureIgnoreCase);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Tallies the elements in a workset by the label the resolver returns for each one, so
        /// repeated labels add up. Unlike CountElements, this collector does not exclude element
        /// types. An exception returns whatever was counted up to that point.
        /// </summary>
        public static Dictionary<string, int> CountByElementName(Document doc, WorksetId id)
        {
            Dictionary<string, int> counts = new Dictionary<string, int>();
            try
            {
                ICollection<ElementId> ids = new FilteredElementCollector(doc)
                    .WherePasses(new ElementWorksetFilter(id))
                    .ToElementIds();
                List<KeyValuePair<ElementId, string>> labels;
                new B.ElementLabelResolver(doc).Resolve(ids, out labels);
                foreach (KeyValuePair<ElementId, string> label in labels)
                {
                    Increment(counts, label.Value);
                }
            }
            catch
            {
            }
            return counts;
        }

        private static void Increment(Dictionary<string, int> counts, string key)
        {
            int count;
            // A missing key leaves count at 0, so the first time a label is seen it stores 1.
            counts.TryGetValue(key, out count);
            counts[key] = count + 1;
        }

        /// <summary>
        /// Null or empty text gives a table string. Otherwise the text up to the first newline is
        /// returned, trimmed. For "Error\r\nmore" this gives "Error", because Trim removes the \r.
        /// Text that starts with a newline (index 0) is kept whole and only trimmed.
        /// </summary>
        private static string FirstLine(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return StringTable.StringValue133();
            }
            int index = text.IndexOf('\n');
            return (index > 0 ? text.Substring(0, index) : text).Trim();
        }

        private sealed class LockWaitCallback : ICentralLockedCallback
        {
            private readonly AccessPolicy.WaitTimer _limit;

            public LockWaitCallback(AccessPolicy.WaitTimer limit)
            {
                _limit = limit;
            }

            /// <summary>
            /// Revit asks this while the central model is locked. Once the timer's budget runs out
            /// this returns false, which ends the wait, and the timer's GaveUp records the timeout.
            /// </summary>
            public bool ShouldWaitForLockAvailability()
            {
                return _limit.ShouldWait();
            }
        }
    }
}

// Stand-in for Revit's API: a plain in-memory model, not Revit.
// Host-side set-up: `doc.GetWorksetTable().Add(new Workset(new WorksetId(n), name) { IsOpen = false })` and
// `element.WorksetId`; an element with no workset keeps WorksetId.InvalidWorksetId. `workset.Owner` and
// `workset.IsEditable` say who has taken it (nobody and not editable unless set up).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>A workset's number in its document.</summary>
    public class WorksetId : IEquatable<WorksetId>
    {
        public static readonly WorksetId InvalidWorksetId = new WorksetId(-1);

        public WorksetId(int value)
        {
            IntegerValue = value;
        }

        public int IntegerValue { get; }

        public bool Equals(WorksetId other) => other is object && other.IntegerValue == IntegerValue;

        public override bool Equals(object obj) => Equals(obj as WorksetId);

        public override int GetHashCode() => IntegerValue;

        public static bool operator ==(WorksetId a, WorksetId b) => a is null ? b is null : a.Equals(b);

        public static bool operator !=(WorksetId a, WorksetId b) => !(a == b);

        public int Compare(WorksetId other) => IntegerValue.CompareTo(other is null ? int.MinValue : other.IntegerValue);
    }

    public enum WorksetKind
    {
        OtherWorkset,
        UserWorkset
    }

    public partial class Workset
    {
        public Workset(WorksetId id, string name)
        {
            Id = id;
            Name = name;
        }

        public WorksetId Id { get; }

        public string Name { get; internal set; }

        /// <summary>Who has taken the workset; empty when nobody has.</summary>
        public string Owner { get; set; } = string.Empty;

        /// <summary>Whether the current user has taken the workset and may change it.</summary>
        public bool IsEditable { get; set; }

        public bool IsOpen { get; set; } = true;

        public bool IsValidObject => true;

        public WorksetKind Kind { get; set; } = WorksetKind.UserWorkset;
    }

    /// <summary>A document's worksets by id.</summary>
    public partial class WorksetTable
    {
        private readonly Dictionary<WorksetId, Workset> _worksets = new Dictionary<WorksetId, Workset>();

        /// <summary>Host-side set-up: adds the workset.</summary>
        public void Add(Workset workset) => _worksets[workset.Id] = workset;

        public Workset GetWorkset(WorksetId id) => id != null && _worksets.TryGetValue(id, out Workset workset) ? workset : null;

        internal IEnumerable<Workset> All => _worksets.Values;
    }

    /// <summary>The document's worksets, filtered by kind.</summary>
    public class FilteredWorksetCollector : IEnumerable<Workset>
    {
        private IEnumerable<Workset> _worksets;

        public FilteredWorksetCollector(Document document)
        {
            _worksets = document.GetWorksetTable().All;
        }

        public FilteredWorksetCollector OfKind(WorksetKind kind)
        {
            _worksets = _worksets.Where(w => w.Kind == kind);
            return this;
        }

        public IList<Workset> ToWorksets() => _worksets.ToList();

        public IEnumerator<Workset> GetEnumerator() => _worksets.ToList().GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

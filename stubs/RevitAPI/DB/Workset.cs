// Stand-in for Revit's API: a plain in-memory model, not Revit.
// Host-side set-up: `doc.Worksets.Add(new Workset(id, name, isOpen))` gives a workshared document its worksets.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum WorksetKind
    {
        OtherWorkset,
        UserWorkset
    }

    public class WorksetId
    {
        public WorksetId(int id)
        {
            IntegerValue = id;
        }

        public int IntegerValue { get; }

        public int Compare(WorksetId other)
        {
            return IntegerValue.CompareTo(other == null ? int.MinValue : other.IntegerValue);
        }

        public override bool Equals(object obj)
        {
            return obj is WorksetId other && other.IntegerValue == IntegerValue;
        }

        public override int GetHashCode()
        {
            return IntegerValue;
        }

        public static bool operator ==(WorksetId left, WorksetId right)
        {
            return ReferenceEquals(left, right) || (!ReferenceEquals(left, null) && left.Equals(right));
        }

        public static bool operator !=(WorksetId left, WorksetId right)
        {
            return !(left == right);
        }
    }

    public class Workset
    {
        public Workset(int id, string name, bool isOpen)
        {
            Id = new WorksetId(id);
            Name = name;
            IsOpen = isOpen;
        }

        public WorksetId Id { get; }

        public string Name { get; }

        public bool IsOpen { get; set; }

        public WorksetKind Kind { get; set; } = WorksetKind.UserWorkset;
    }

    /// <summary>The document's worksets, filtered by kind.</summary>
    public class FilteredWorksetCollector : IEnumerable<Workset>
    {
        private IEnumerable<Workset> _worksets;

        public FilteredWorksetCollector(Document document)
        {
            _worksets = document.Worksets;
        }

        public FilteredWorksetCollector OfKind(WorksetKind kind)
        {
            _worksets = _worksets.Where(w => w.Kind == kind);
            return this;
        }

        public IEnumerator<Workset> GetEnumerator()
        {
            return _worksets.ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}

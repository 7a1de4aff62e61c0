// Stand-in for Revit's API: a plain in-memory model, not Revit.
// Host-side set-up: `doc.Add(new Phase { Name = ... })`; `doc.Phases` lists them in the order they were added.
using System.Collections;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    /// <summary>A construction phase of the project.</summary>
    public class Phase : Element
    {
    }

    /// <summary>The document's phases, first to last.</summary>
    public class PhaseArray : IEnumerable<Phase>
    {
        private readonly List<Phase> _phases;

        internal PhaseArray(IEnumerable<Phase> phases)
        {
            _phases = new List<Phase>(phases);
        }

        public int Size => _phases.Count;

        public IEnumerator<Phase> GetEnumerator() => _phases.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

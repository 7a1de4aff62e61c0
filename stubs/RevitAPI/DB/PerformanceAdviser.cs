// Stand-in for Revit's API: a plain in-memory model, not Revit.
// The adviser knows one rule, the purge of unused elements: its failing elements are those that
// Document.GetUnusedElements gives for every category.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public class PerformanceAdviserRuleId
    {
        public PerformanceAdviserRuleId(Guid guid)
        {
            Guid = guid;
        }

        public Guid Guid { get; }

        public override bool Equals(object obj) => obj is PerformanceAdviserRuleId other && other.Guid == Guid;

        public override int GetHashCode() => Guid.GetHashCode();
    }

    public class PerformanceAdviser
    {
        internal static readonly Guid PurgeUnused = new Guid("e8c63650-70b7-435a-9010-ec97660c1bda");

        private static readonly PerformanceAdviser Adviser = new PerformanceAdviser();

        public static PerformanceAdviser GetPerformanceAdviser() => Adviser;

        public IList<PerformanceAdviserRuleId> GetAllRuleIds() => new List<PerformanceAdviserRuleId> { new PerformanceAdviserRuleId(PurgeUnused) };

        public IList<FailureMessage> ExecuteRules(Document document, IList<PerformanceAdviserRuleId> rules)
        {
            var messages = new List<FailureMessage>();
            foreach (PerformanceAdviserRuleId rule in rules)
            {
                ISet<ElementId> unused = rule.Guid == PurgeUnused ? document.GetUnusedElements(new HashSet<ElementId>()) : new HashSet<ElementId>();
                if (unused.Count > 0)
                {
                    messages.Add(new FailureMessage("Unused elements", new List<ElementId>(unused).ToArray()));
                }
            }

            return messages;
        }
    }
}

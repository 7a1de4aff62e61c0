// Stand-in for Revit's API: a plain in-memory model, not Revit.
// Host-side set-up: `doc.Add(new IndependentTag { DependsOn = tagged.Id, OwnerViewId = view.Id, TagHeadPosition = ... })`;
// a tag goes with the element it tags (deleting that one deletes the tag).
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public enum TagOrientation
    {
        Horizontal,
    }

    public enum LeaderEndCondition
    {
        Attached,
        Free,
    }

    /// <summary>A tag of one element, placed on a view.</summary>
    public class IndependentTag : Element
    {
        private readonly Dictionary<ElementId, XYZ> _leaderEnds = new Dictionary<ElementId, XYZ>();

        public TagOrientation TagOrientation { get; set; }

        public XYZ TagHeadPosition { get; set; }

        public bool HasLeader { get; set; }

        public LeaderEndCondition LeaderEndCondition { get; set; }

        public bool CanLeaderEndConditionBeAssigned(LeaderEndCondition condition) => HasLeader;

        public IList<Reference> GetTaggedReferences()
        {
            Element tagged = Document?.GetElement(DependsOn);
            return tagged == null ? new List<Reference>() : new List<Reference> { new Reference(tagged) };
        }

        public XYZ GetLeaderEnd(Reference reference) => _leaderEnds.TryGetValue(reference.ElementId, out XYZ end) ? end : TagHeadPosition;

        public void SetLeaderEnd(Reference reference, XYZ point) => _leaderEnds[reference.ElementId] = point;

        public static IndependentTag Create(Document document, ElementId symbolId, ElementId ownerDBViewId, Reference referenceToTag,
            bool addLeader, TagOrientation tagOrientation, XYZ pnt)
        {
            document.CheckModifiable();

            if (!(document.GetElement(ownerDBViewId) is View))
            {
                throw new Autodesk.Revit.Exceptions.ArgumentException("The view " + ownerDBViewId + " is not in the document.");
            }

            return document.Add(new IndependentTag
            {
                TypeId = symbolId,
                OwnerViewId = ownerDBViewId,
                DependsOn = referenceToTag.ElementId,
                HasLeader = addLeader,
                TagOrientation = tagOrientation,
                TagHeadPosition = pnt,
            });
        }
    }

    /// <summary>A dimension; host-side set-up makes it go with an element it measures (`DependsOn`).</summary>
    public partial class Dimension : Element
    {
    }

    /// <summary>The sketch of a sketch-based element (a floor's outline ...).</summary>
    public class Sketch : Element
    {
    }

    public class SketchPlane : Element
    {
    }
}

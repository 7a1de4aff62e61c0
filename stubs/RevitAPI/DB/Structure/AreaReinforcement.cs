// Stand-in for Revit's API: a plain in-memory model, not Revit.
// A created area reinforcement is an element of the document holding its host, major direction and types.
namespace Autodesk.Revit.DB.Structure
{
    public partial class AreaReinforcement : Element
    {
        private ElementId _hostId;

        /// <summary>The major direction it was created with.</summary>
        public XYZ Direction { get; private set; }

        public ElementId BarTypeId { get; private set; }

        public ElementId HookTypeId { get; private set; }

        public static AreaReinforcement Create(Document document, Element hostElement, XYZ majorDirection,
            ElementId areaReinforcementTypeId, ElementId rebarBarTypeId, ElementId rebarHookTypeId)
        {
            document.CheckModifiable();
            if (!(hostElement is Wall || hostElement is Floor) || !(document.GetElement(areaReinforcementTypeId) is AreaReinforcementType))
            {
                throw new Autodesk.Revit.Exceptions.ArgumentException("The host or the area reinforcement type is not valid.");
            }

            return document.Add(new AreaReinforcement
            {
                Category = new Category(BuiltInCategory.OST_AreaRein, "Structural Area Reinforcement"),
                TypeId = areaReinforcementTypeId,
                _hostId = hostElement.Id,
                Direction = majorDirection,
                BarTypeId = rebarBarTypeId,
                HookTypeId = rebarHookTypeId,
            });
        }

        public ElementId GetHostId() => _hostId;
    }

    public class PathReinforcement : Element
    {
        public ElementId HostId { get; set; } = ElementId.InvalidElementId;

        public ElementId GetHostId() => HostId;
    }
}

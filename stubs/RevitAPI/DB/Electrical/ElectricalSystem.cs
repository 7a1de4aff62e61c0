// Stand-in for Revit's API: a plain in-memory model, not Revit.
// Host-side set-up: `new ElectricalSystem { BaseEquipment = panel, CircuitNumber = "1" }`, then
// `system.Elements.Insert(device)` for each element on the circuit.
namespace Autodesk.Revit.DB.Electrical
{
    /// <summary>A circuit: the panel it starts from and the elements on it.</summary>
    public class ElectricalSystem : MEPSystem
    {
        public FamilyInstance BaseEquipment { get; set; }

        /// <summary>The name of the panel, empty when the circuit has none.</summary>
        public string PanelName => BaseEquipment?.Name ?? string.Empty;

        public string CircuitNumber { get; set; } = string.Empty;

        public ElementSet Elements { get; } = new ElementSet();
    }
}

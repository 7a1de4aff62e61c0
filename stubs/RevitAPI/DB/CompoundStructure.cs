// Stand-in for Revit's API: a plain in-memory model, not Revit.
// Host-side set-up: a wall or floor type is a `HostObjAttributes` given its layers with
// `SetCompoundStructure(CompoundStructure.CreateSimpleCompoundStructure(layers))`.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>A type of a host element (wall, floor, roof ...) with its layers.</summary>
    public class HostObjAttributes : ElementType
    {
        private CompoundStructure _structure;

        /// <summary>A copy: a change reaches the type only through SetCompoundStructure.</summary>
        public CompoundStructure GetCompoundStructure() => _structure?.Copy();

        public void SetCompoundStructure(CompoundStructure structure) => _structure = structure?.Copy();
    }

    public class CompoundStructure
    {
        private readonly List<CompoundStructureLayer> _layers;

        private CompoundStructure(IEnumerable<CompoundStructureLayer> layers)
        {
            _layers = layers.Select(l => new CompoundStructureLayer { Width = l.Width, MaterialId = l.MaterialId, Function = l.Function }).ToList();
        }

        public static CompoundStructure CreateSimpleCompoundStructure(IList<CompoundStructureLayer> layers) => new CompoundStructure(layers);

        public IList<CompoundStructureLayer> GetLayers() => new CompoundStructure(_layers)._layers;

        public void SetMaterialId(int layerIdx, ElementId materialId) => _layers[layerIdx].MaterialId = materialId;

        internal CompoundStructure Copy() => new CompoundStructure(_layers);
    }

    public partial class CompoundStructureLayer
    {
        public double Width { get; set; }

        public ElementId MaterialId { get; set; } = ElementId.InvalidElementId;
    }
}

/*
 * Describes a finish rule for one kind of room: wall layers with height bounds, floor layers, a
 * ceiling type and a base type. The rule is keyed by an optional string, and an empty key marks
 * the default rule.
 */
using System.Collections.Generic;
using System.Linq;
using Lookup;

namespace Planning
{
    public class RoomTypeRule
    {
        public string Key { get; set; } = string.Empty;
        /// Тип стены — тип первого слоя.
        public string WallType { get { return WallLayers[0].Type; } set { WallLayers[0].Type = value ?? string.Empty; } }
        /// Тип пола — первый слой перекрытия.
        public string FloorType { get { return FloorLayers[0]; } set { FloorLayers[0] = value ?? string.Empty; } }
        /// <summary>
        /// Both layer lists start with one entry, because WallType and FloorType read and write
        /// element 0. CopyFrom puts one entry back when the source list is empty.
        /// </summary>
        public List<WallLayer> WallLayers { get; } = new List<WallLayer> { new WallLayer() };
        public List<string> FloorLayers { get; } = new List<string> { string.Empty };
        public string CeilingType { get; set; } = string.Empty;
        public string BaseType { get; set; } = string.Empty;
        public double BaseHeightMm { get; set; } = 80;
        public bool IsDefault => string.IsNullOrWhiteSpace(Key);

        public void CopyFrom(RoomTypeRule other)
        {
            if (other == null) return;
            WallLayers.Clear();
            // Layers are copied into new objects, so later edits here do not change the source.
            // Key is not copied, so this rule keeps its own identity.
            foreach (WallLayer layer in other.WallLayers) WallLayers.Add(new WallLayer { Type = layer.Type, FromMm = layer.FromMm, ToMm = layer.ToMm });
            if (WallLayers.Count == 0) WallLayers.Add(new WallLayer());
            FloorLayers.Clear();
            FloorLayers.AddRange(other.FloorLayers);
            if (FloorLayers.Count == 0) FloorLayers.Add(string.Empty);
            CeilingType = other.CeilingType;
            BaseType = other.BaseType;
            BaseHeightMm = other.BaseHeightMm;
        }

        /// Слои, у которых задан тип.
        public IEnumerable<WallLayer> TypedWalls => WallLayers.Where(layer => layer.HasType);
        public IEnumerable<string> TypedFloors => FloorLayers.Where(floor => !string.IsNullOrWhiteSpace(floor));
        /// <summary>
        /// Types made only of whitespace count as missing, so a rule with only a base height set is
        /// still empty.
        /// </summary>
        public bool IsEmpty => !TypedWalls.Any() && !TypedFloors.Any()
            && string.IsNullOrWhiteSpace(CeilingType) && string.IsNullOrWhiteSpace(BaseType);
        public string Display => IsDefault ? StringTable.GetDefaultRuleName() : Key;
        public override string ToString() => Display;
    }
}

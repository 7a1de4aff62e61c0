using Strings;
using System;
using System.Collections.Generic;

namespace App.Model
{
    /// <summary>
    /// Picks the parameter names for an opening family's size, based on whether the host is a slab
    /// and whether the shape is round, and builds name-value pairs for them. Normalize fills in
    /// missing sizes from the customer size.
    /// </summary>
    public sealed class ParameterSet
    {
        public bool Slab { get; }
        public bool Round { get; }

        public string DimensionX { get; }
        public string DimensionY { get; }
        public string DimensionZ { get; }

        private ParameterSet(bool slab, bool round)
        {
            Slab = slab;
            Round = round;
            // For a slab the GetString686 name goes on Z, and for a wall it goes on Y. A round
            // shape puts the GetString31 name on both remaining axes.
            if (slab)
            {
                DimensionX = round ? StringTable.GetString31() : StringTable.GetString32();
                DimensionY = round ? StringTable.GetString31() : StringTable.GetString34();
                DimensionZ = StringTable.GetString686();
            }
            else
            {
                DimensionX = round ? StringTable.GetString31() : StringTable.GetString32();
                DimensionY = StringTable.GetString686();
                DimensionZ = round ? StringTable.GetString31() : StringTable.GetString34();
            }
        }

        public static ParameterSet Create(bool slab, bool round)
        {
            return new ParameterSet(slab, round);
        }

        public static ParameterSet CreateFromName(string marker, bool round)
        {
            // Only a Slab result gives the slab layout; Wall and Any both give the wall layout.
            return new ParameterSet(OpeningClassifier.ClassifyHost(marker) == HostCategory.Slab, round);
        }

        public List<KeyValuePair<string, double>> BuildParameters(
            double wallWidth, double slabThickness, double verticalExtent, double customerSize)
        {
            var sizes = new List<KeyValuePair<string, double>>();
            if (Round)
            {
                // A customer size above 1e-9 wins. Otherwise, for a wall with width 200 and
                // vertical extent 250, the diameter is 250.
                double diameter = customerSize > 1e-9 ? customerSize
                                : Slab ? Math.Max(wallWidth, slabThickness) : Math.Max(wallWidth, verticalExtent);
                sizes.Add(new KeyValuePair<string, double>(StringTable.GetString31(), diameter));
                // Round sizes have only two entries; the second is the vertical extent for a slab
                // and the slab thickness for a wall.
                sizes.Add(new KeyValuePair<string, double>(StringTable.GetString686(), Slab ? verticalExtent : slabThickness));
                return sizes;
            }

            // The three values always go to X, Y and Z in this order, whichever names those axes
            // carry.
            sizes.Add(new KeyValuePair<string, double>(DimensionX, wallWidth));
            sizes.Add(new KeyValuePair<string, double>(DimensionY, slabThickness));
            sizes.Add(new KeyValuePair<string, double>(DimensionZ, verticalExtent));
            return sizes;
        }

        public static void Normalize(double wallWidth, double slabThickness, double verticalExtent, double customerSize,
                             out double width, out double height, out double thickness)
        {
            // Each dimension at or below 1e-9 is replaced by the customer size. For example, width
            // 0 with customer size 300 gives width 300.
            width = wallWidth > 1e-9 ? wallWidth : customerSize;
            height = verticalExtent > 1e-9 ? verticalExtent : customerSize;
            thickness = slabThickness > 1e-9 ? slabThickness : customerSize;
        }
    }
}

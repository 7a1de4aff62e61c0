/*
 * Gives each value group an RGB triple by its position: the first indices take the preset table,
 * and later ones are computed from hue, saturation and value, so any number of groups gets a
 * color.
 */
using System;
using System.Linq;
using Autodesk.Revit.DB;

namespace Colorizing
{
    /// <summary>The colors of the value groups, by their index.</summary>
    public static class ColorPalette
    {
        /// <summary>The number of preset colors.</summary>
        public const int Distinct = 12;

        private static readonly byte[][] Base = new[]
        {
            new byte[] { 78, 159, 216 }, new byte[] { 224, 123, 84 },
            new byte[] { 98, 181, 138 }, new byte[] { 201, 138, 208 },
            new byte[] { 227, 195, 91 }, new byte[] { 126, 140, 224 },
            new byte[] { 216, 106, 142 }, new byte[] { 95, 191, 181 },
            new byte[] { 168, 180, 94 }, new byte[] { 176, 141, 106 },
            new byte[] { 143, 155, 168 }, new byte[] { 207, 111, 178 }
        };

        /// <summary>The RGB color for the given index: a preset for the first <see cref="Distinct"/> indices, a computed one after that.</summary>
        public static byte[] GetColor(int index)
        {
            if (index < 0)
            {
                index = 0;
            }
            if (index < Base.Length)
            {
                // Returns a copy so a caller that changes the array cannot alter the shared table.
                return (byte[])Base[index].Clone();
            }
            // beyond the presets, the hue steps by the golden angle
            var element = index / Distinct;
            // Each run of Distinct indices shares one saturation and value pair, so hues that land
            // close together in different runs still differ in tone. Index 12 is in run 1, with
            // saturation 0.55 and value 0.72.
            var saturation = element % 2 == 1 ? 0.55 : 0.42;
            var value = element % 3 == 1 ? 0.72 : element % 3 == 2 ? 0.9 : 0.82;
            // For index 12 the hue is (1650.096 + 17) % 360 = 227.096, which Hsv turns into 83,
            // 104, 184.
            return Hsv((index * 137.508 + 17) % 360, saturation, value);
        }

        /// <summary>
        /// Expects a hue in [0, 360), which the modulo in GetColor keeps for non-negative indices,
        /// and sat and val in [0, 1].
        /// </summary>
        private static byte[] Hsv(double hue, double sat, double val)
        {
            // formula from https://en.wikipedia.org/wiki/HSL_and_HSV 
            var chroma = sat * val;
            var x = chroma * (1 - Math.Abs(hue / 60 % 2 - 1));
            var m = val - chroma;
            double r, g, b;
            if (hue < 60)
            {
                r = chroma; g = x; b = 0;
            }
            else if (hue < 120)
            {
                r = x; g = chroma; b = 0;
            }
            else if (hue < 180)
            {
                r = 0; g = chroma; b = x;
            }
            else if (hue < 240)
            {
                r = 0; g = x; b = chroma;
            }
            else if (hue < 300)
            {
                r = x; g = 0; b = chroma;
            }
            else
            {
                r = chroma; g = 0; b = x;
            }
            return new[] { Byte(r + m), Byte(g + m), Byte(b + m) };
        }

        private static byte Byte(double value)
        {
            // Math.Round rounds halves to even by default, and the clamp keeps rounding error
            // inside a byte.
            return (byte)Math.Max(0, Math.Min(255, Math.Round(value * 255)));
        }
    }
}

// Stand-in for Revit's API: a plain in-memory model, not Revit.
// Host-side set-up: `doc.Add(new FillPatternElement(new FillPattern(isSolidFill)))`, a hatch with its line families
// `new FillPattern(new FillGrid { Angle, Offset })`.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    /// <summary>A fill pattern: solid or hatched by its families of parallel lines.</summary>
    public class FillPattern
    {
        private readonly List<FillGrid> _grids = new List<FillGrid>();

        public FillPattern(bool isSolidFill)
        {
            IsSolidFill = isSolidFill;
        }

        public FillPattern(params FillGrid[] grids)
        {
            _grids.AddRange(grids);
        }

        public bool IsSolidFill { get; }

        /// <summary>Host-side set-up: drafting or model pattern.</summary>
        public FillPatternTarget Target { get; set; }

        public IList<FillGrid> GetFillGrids() => _grids.ToArray();
    }

    /// <summary>One family of parallel lines: angle in radians, origin, spacing, shift along the lines and dashes.</summary>
    public class FillGrid
    {
        public double Angle { get; set; }

        public UV Origin { get; set; } = new UV(0, 0);

        public double Offset { get; set; }

        public double Shift { get; set; }

        public List<double> Segments { get; } = new List<double>();

        public IList<double> GetSegments() => Segments.ToArray();
    }

    /// <summary>The element holding a fill pattern.</summary>
    public class FillPatternElement : Element
    {
        private readonly FillPattern _pattern;

        public FillPatternElement(FillPattern pattern)
        {
            _pattern = pattern;
        }

        public FillPattern GetFillPattern() => _pattern;
    }
}

namespace Autodesk.Revit.DB
{
    public enum FillPatternTarget
    {
        Drafting,
    }
}

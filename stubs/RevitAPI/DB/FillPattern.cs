// Stand-in for Revit's API: a plain in-memory model, not Revit.
// Host-side set-up: `doc.Add(new FillPatternElement(new FillPattern(isSolidFill)))`.
namespace Autodesk.Revit.DB
{
    /// <summary>A fill pattern: solid or hatched; the hatch lines are not kept.</summary>
    public class FillPattern
    {
        public FillPatternTarget Target { get; set; } = FillPatternTarget.Drafting;

        public FillPattern(bool isSolidFill)
        {
            IsSolidFill = isSolidFill;
        }

        public bool IsSolidFill { get; }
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

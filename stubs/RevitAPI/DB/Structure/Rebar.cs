// Stand-in for Revit's API: a plain in-memory model, not Revit.
// A created bar is an element of the document that holds what it was created from: style, type, host,
// normal, curves, terminations and the layout last set. Nothing is computed.
using System.Collections.Generic;

namespace Autodesk.Revit.DB.Structure
{
    public enum RebarTerminationOrientation
    {
        Left,
        Right,
    }

    /// <summary>The hooks at the ends of a bar.</summary>
    public class BarTerminationsData
    {
        public BarTerminationsData(Document doc)
        {
        }

        public ElementId HookTypeIdAtStart { get; set; } = ElementId.InvalidElementId;

        public ElementId HookTypeIdAtEnd { get; set; } = ElementId.InvalidElementId;

        public RebarTerminationOrientation TerminationOrientationAtStart { get; set; }

        public RebarTerminationOrientation TerminationOrientationAtEnd { get; set; }
    }

    public class Rebar : Element
    {
        private ElementId _hostId;

        public RebarStyle Style { get; private set; }

        public XYZ Normal { get; private set; }

        public IList<Curve> Curves { get; private set; }

        public BarTerminationsData Terminations { get; private set; }

        /// <summary>Bars in the set: 1 until a layout by number is set.</summary>
        public int Quantity { get; internal set; } = 1;

        public double MaxSpacing { get; internal set; }

        public static Rebar CreateFromCurves(Document doc, RebarStyle style, RebarBarType barType, Element host, XYZ norm,
            IList<Curve> curves, BarTerminationsData terminations, bool useExistingShapeIfPossible, bool createNewShape)
        {
            doc.CheckModifiable();
            if (barType == null || curves == null || curves.Count == 0 || RebarHostData.GetRebarHostData(host) == null)
            {
                throw new Autodesk.Revit.Exceptions.ArgumentException("The bar type, curves or host are not valid for rebar.");
            }

            return doc.Add(new Rebar
            {
                Category = new Category(BuiltInCategory.OST_Rebar, "Structural Rebar"),
                TypeId = barType.Id,
                _hostId = host.Id,
                Style = style,
                Normal = norm,
                Curves = new List<Curve>(curves),
                Terminations = terminations,
            });
        }

        public ElementId GetHostId() => _hostId;

        public RebarShapeDrivenAccessor GetShapeDrivenAccessor() => new RebarShapeDrivenAccessor(this);
    }

    public class RebarShapeDrivenAccessor
    {
        private readonly Rebar _rebar;

        internal RebarShapeDrivenAccessor(Rebar rebar)
        {
            _rebar = rebar;
        }

        public void SetLayoutAsSingle()
        {
            _rebar.Quantity = 1;
            _rebar.MaxSpacing = 0;
        }

        public void SetLayoutAsNumberWithSpacing(int numberOfBarPositions, double spacing, bool barsOnNormalSide, bool includeFirstBar, bool includeLastBar)
        {
            _rebar.Quantity = numberOfBarPositions;
            _rebar.MaxSpacing = spacing;
        }
    }
}

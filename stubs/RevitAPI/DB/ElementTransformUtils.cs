// Stand-in for Revit's API: a plain in-memory model, not Revit.
// Moves and turns an element's location (a family instance's transform and connectors with it); joined
// elements are not recomputed.
using System;

namespace Autodesk.Revit.DB
{
    public static class ElementTransformUtils
    {
        public static void MoveElement(Document document, ElementId elementToMove, XYZ translation)
        {
            Transform move = Transform.CreateTranslation(translation);
            Place(document, elementToMove, move);
        }

        /// <summary>Turns the element about the axis by the angle in radians, counter-clockwise looking against the axis.</summary>
        public static void RotateElement(Document document, ElementId elementToRotate, Line axis, double angle)
        {
            XYZ u = axis.Direction, o = axis.Origin;
            double c = Math.Cos(angle), s = Math.Sin(angle);
            // Rodrigues' formula on each basis vector, then about the axis' origin.
            XYZ Turn(XYZ v) => v * c + u.CrossProduct(v) * s + u * (u.DotProduct(v) * (1 - c));
            Transform turn = Transform.Identity;
            turn.BasisX = Turn(XYZ.BasisX);
            turn.BasisY = Turn(XYZ.BasisY);
            turn.BasisZ = Turn(XYZ.BasisZ);
            turn.Origin = o - turn.OfVector(o);
            Place(document, elementToRotate, turn);
        }

        private static void Place(Document document, ElementId id, Transform move)
        {
            if (!document.IsModifiable)
            {
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The document is not in a transaction.");
            }

            Element element = document.GetElement(id) ?? throw new Autodesk.Revit.Exceptions.ArgumentException("The element is not in the document.");
            if (element.Location is LocationCurve located && located.Curve is Line line)
            {
                located.Curve = Line.CreateBound(move.OfPoint(line.GetEndPoint(0)), move.OfPoint(line.GetEndPoint(1)));
            }
            else if (element.Location is LocationPoint point)
            {
                point.Point = move.OfPoint(point.Point);
            }

            if (element is FamilyInstance instance)
            {
                instance.Transform = move.Multiply(instance.Transform);
                foreach (Connector connector in instance.MEPModel?.ConnectorManager.Connectors ?? new ConnectorSet(new Connector[0]))
                {
                    connector.Place(move);
                }
            }
        }
    }
}

// Stand-in for Revit's API: a plain in-memory model, not Revit.
// CopyElements between documents adds a copy of each element to the destination (same values, new
// id). A type or material whose name the destination already has is a duplicate type name: the
// options' handler answers, the destination's element is used in its place or the copy is aborted.
// A copied view or sheet whose name or number is taken gets the first free one with " 1", " 2" ...
// MoveElement/RotateElement move and turn an element's location (a family instance's transform and connectors
// with it); joined elements are not recomputed.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum DuplicateTypeAction
    {
        UseDestinationTypes,
        Abort,
    }

    public class DuplicateTypeNamesHandlerArgs
    {
        internal DuplicateTypeNamesHandlerArgs()
        {
        }
    }

    public interface IDuplicateTypeNamesHandler
    {
        DuplicateTypeAction OnDuplicateTypeNamesFound(DuplicateTypeNamesHandlerArgs args);
    }

    public class CopyPasteOptions
    {
        internal IDuplicateTypeNamesHandler Handler { get; private set; }

        public void SetDuplicateTypeNamesHandler(IDuplicateTypeNamesHandler handler) => Handler = handler;
    }

    public static class ElementTransformUtils
    {
        public static ICollection<ElementId> CopyElements(Document sourceDocument, ICollection<ElementId> elementsToCopy,
            Document destinationDocument, Transform transform, CopyPasteOptions options)
        {
            if (sourceDocument == null || destinationDocument == null || elementsToCopy == null)
            {
                throw new Autodesk.Revit.Exceptions.ArgumentNullException("document or elements");
            }

            destinationDocument.CheckModifiable();

            List<Element> elements = elementsToCopy.Select(id => sourceDocument.GetElement(id)
                ?? throw new Autodesk.Revit.Exceptions.ArgumentException("The element " + id + " is not in the source document.")).ToList();
            var existing = new Dictionary<Element, Element>();
            foreach (Element element in elements.Where(e => e is ElementType || e is Material))
            {
                Element same = destinationDocument.Elements.FirstOrDefault(d => d.GetType() == element.GetType() && d.Name == element.Name);
                if (same != null)
                {
                    existing[element] = same;
                }
            }

            if (existing.Count > 0 && options?.Handler != null
                && options.Handler.OnDuplicateTypeNamesFound(new DuplicateTypeNamesHandlerArgs()) == DuplicateTypeAction.Abort)
            {
                throw new Autodesk.Revit.Exceptions.OperationCanceledException("The copy was aborted: the destination has types of the same names.");
            }

            var copied = new List<ElementId>();
            foreach (Element element in elements)
            {
                if (existing.TryGetValue(element, out Element same))
                {
                    copied.Add(same.Id);
                    continue;
                }

                Element copy = destinationDocument.Add(element.CopyForDocument());
                if (transform != null && !transform.IsIdentity)
                {
                    Place(destinationDocument, copy.Id, transform);
                }

                if (copy is View view)
                {
                    view.Name = Free(view.Name, n => destinationDocument.Elements.OfType<View>().Any(v => v != view && v.Name == n));
                }

                if (copy is ViewSheet sheet)
                {
                    sheet.SheetNumber = Free(sheet.SheetNumber, n => destinationDocument.Elements.OfType<ViewSheet>().Any(s => s != sheet && s.SheetNumber == n));
                }

                copied.Add(copy.Id);
            }

            return copied;
        }

        /// <summary>Copies the element within its document (a copy with the same values, moved by nothing here).</summary>
        public static ICollection<ElementId> CopyElement(Document document, ElementId elementToCopy, XYZ translation)
        {
            document.CheckModifiable();

            Element element = document.GetElement(elementToCopy)
                ?? throw new Autodesk.Revit.Exceptions.ArgumentException("The element " + elementToCopy + " is not in the document.");
            return new List<ElementId> { document.Add(element.CopyForDocument()).Id };
        }

        private static string Free(string value, System.Func<string, bool> taken)
        {
            string free = value;
            for (int i = 1; taken(free); i++)
            {
                free = value + " " + i;
            }

            return free;
        }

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
            document.CheckModifiable();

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

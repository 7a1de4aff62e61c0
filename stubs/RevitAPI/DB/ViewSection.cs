// Stand-in for Revit's API: a plain in-memory model, not Revit.
// Sections and elevations the add-in makes: each is a view that keeps the box it was made with; sheets
// made by the add-in get the next free number and, with a title block type, a title block on them.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class View
    {
        /// <summary>The box the view shows (a section's or an elevation's), in model space.</summary>
        public BoundingBoxXYZ CropBox { get; set; }
    }

    public class ViewSection : View
    {
        public static ViewSection CreateSection(Document document, ElementId viewFamilyTypeId, BoundingBoxXYZ sectionBox)
        {
            ViewSheetCreate.Check(document, viewFamilyTypeId, ViewFamily.Section);
            return ViewSheetCreate.Named(document, new ViewSection { TypeId = viewFamilyTypeId, ViewType = ViewType.Section, CropBox = sectionBox }, "Разрез ");
        }
    }

    /// <summary>An elevation mark on a plan: up to four elevations around its point.</summary>
    public class ElevationMarker : Element
    {
        public XYZ Origin { get; private set; }

        public static ElevationMarker CreateElevationMarker(Document document, ElementId viewFamilyTypeId, XYZ origin, int initialViewScale)
        {
            ViewSheetCreate.Check(document, viewFamilyTypeId, ViewFamily.Elevation);
            return document.Add(new ElevationMarker { TypeId = viewFamilyTypeId, Origin = origin });
        }

        public ViewSection CreateElevation(Document document, ElementId viewPlanId, int index)
        {
            if (!(document.GetElement(viewPlanId) is ViewPlan) || index < 0 || index > 3)
            {
                throw new Autodesk.Revit.Exceptions.ArgumentException("The view is not a plan or the index is not 0 to 3.");
            }

            // Index 0 looks west, then north, east, south, as the four arrows of the mark.
            XYZ eye = new[] { -XYZ.BasisX, XYZ.BasisY, XYZ.BasisX, -XYZ.BasisY }[index];
            var box = new BoundingBoxXYZ { Min = new XYZ(-10, -10, -10), Max = new XYZ(10, 10, 0) };
            box.Transform = Transform.Identity;
            box.Transform.Origin = Origin;
            box.Transform.BasisZ = -eye;
            box.Transform.BasisY = XYZ.BasisZ;
            box.Transform.BasisX = XYZ.BasisZ.CrossProduct(-eye);
            return ViewSheetCreate.Named(document, new ViewSection { TypeId = TypeId, ViewType = ViewType.Elevation, CropBox = box, DependsOn = Id }, "Фасад ");
        }
    }

    public partial class ViewSheet
    {
        public static ViewSheet Create(Document document, ElementId titleBlockTypeId)
        {
            document.CheckModifiable();

            int number = document.Elements.OfType<ViewSheet>().Count() + 1;
            while (document.Elements.OfType<ViewSheet>().Any(s => s.SheetNumber == number.ToString()))
            {
                number++;
            }

            var sheet = ViewSheetCreate.Named(document, new ViewSheet(), "Лист ");
            sheet.SheetNumber = number.ToString();
            if (document.GetElement(titleBlockTypeId) is FamilySymbol)
            {
                document.Add(new FamilyInstance { TypeId = titleBlockTypeId, OwnerViewId = sheet.Id, Category = new Category(BuiltInCategory.OST_TitleBlocks, "Основные надписи") });
            }

            return sheet;
        }

        public ISet<ElementId> GetAllViewports() =>
            new HashSet<ElementId>(Document.Elements.OfType<Viewport>().Where(v => v.SheetId == Id).Select(v => v.Id));
    }

    public partial class Viewport
    {
        private XYZ _center = XYZ.Zero;

        /// <summary>A view goes on one sheet only (a schedule or a legend aside).</summary>
        public static bool CanAddViewToSheet(Document document, ElementId viewSheetId, ElementId viewId) =>
            document.GetElement(viewSheetId) is ViewSheet && document.GetElement(viewId) is View view && !(view is ViewSheet)
            && !document.Elements.OfType<Viewport>().Any(v => v.ViewId == viewId);

        public static Viewport Create(Document document, ElementId viewSheetId, ElementId viewId, XYZ point)
        {
            if (!document.IsModifiable || !CanAddViewToSheet(document, viewSheetId, viewId))
            {
                throw new Autodesk.Revit.Exceptions.ArgumentException("The view cannot be placed on the sheet.");
            }

            return document.Add(new Viewport { SheetId = viewSheetId, ViewId = viewId, _center = point });
        }

        public XYZ GetBoxCenter() => _center;

        public void SetBoxCenter(XYZ newCenterPoint) => _center = newCenterPoint;

        /// <summary>The view's box at its scale on the sheet (a 100 mm square when the view has none).</summary>
        public Outline GetBoxOutline()
        {
            var view = Document.GetElement(ViewId) as View;
            BoundingBoxXYZ box = view?.CropBox;
            double scale = view == null || view.Scale <= 0 ? 100 : view.Scale;
            XYZ half = box == null ? new XYZ(50 / 304.8, 50 / 304.8, 0) : new XYZ(box.Max.X - box.Min.X, box.Max.Y - box.Min.Y, 0) / (2 * scale);
            return new Outline(_center - half, _center + half);
        }

        /// <summary>The title under the view: none here.</summary>
        public Outline GetLabelOutline() => new Outline(XYZ.BasisX, XYZ.Zero);
    }

    internal static class ViewSheetCreate
    {
        internal static void Check(Document document, ElementId typeId, ViewFamily family)
        {
            document.CheckModifiable();

            if (!(document.GetElement(typeId) is ViewFamilyType type) || type.ViewFamily != family)
            {
                throw new Autodesk.Revit.Exceptions.ArgumentException("The type is not of that view family.");
            }
        }

        internal static T Named<T>(Document document, T view, string prefix)
            where T : View
        {
            document.Add(view);
            view.Name = prefix + view.Id.Value;
            return view;
        }
    }
}

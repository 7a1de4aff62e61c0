// Stand-in for Revit's API: a plain in-memory model, not Revit.
// Walls, floors and ceilings made by the add-in: each is added with its type, level, outline and the
// built-in parameters Revit gives it, plus the document's project parameters bound to its category
// (so that a shared "ADSK_..." parameter bound to walls is there to be written).
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class Wall
    {
        public static Wall Create(Document document, Curve curve, ElementId wallTypeId, ElementId levelId, double height, double offset, bool flip, bool structural)
        {
            HostCreate.Check(document, wallTypeId, levelId);
            var wall = HostCreate.Add(document, new Wall { TypeId = wallTypeId, LevelId = levelId, Location = new LocationCurve(curve) }, BuiltInCategory.OST_Walls, "Стены");
            wall.SetParameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM, height);
            wall.SetParameter(BuiltInParameter.WALL_BASE_OFFSET, offset);
            wall.SetParameter(BuiltInParameter.WALL_ATTR_ROOM_BOUNDING, 1);
            return wall;
        }
    }

    public partial class WallType
    {
        /// <summary>Feet; host-side set-up sets it.</summary>
        public double Width { get; set; }
    }

    public partial class Floor
    {
        /// <summary>Host-side: the loops the floor (or ceiling) was made on.</summary>
        public IList<CurveLoop> Profile { get; internal set; }

        public static Floor Create(Document document, IList<CurveLoop> profile, ElementId floorTypeId, ElementId levelId)
        {
            HostCreate.Check(document, floorTypeId, levelId);
            var floor = HostCreate.Add(document, new Floor { TypeId = floorTypeId, LevelId = levelId, Profile = profile }, BuiltInCategory.OST_Floors, "Перекрытия");
            floor.SetParameter(BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM, 0.0);
            return floor;
        }
    }

    public class FloorType : HostObjAttributes
    {
    }

    public class Ceiling : HostObject
    {
        public IList<CurveLoop> Profile { get; internal set; }

        public static Ceiling Create(Document document, IList<CurveLoop> profile, ElementId ceilingTypeId, ElementId levelId)
        {
            HostCreate.Check(document, ceilingTypeId, levelId);
            var ceiling = HostCreate.Add(document, new Ceiling { TypeId = ceilingTypeId, LevelId = levelId, Profile = profile }, BuiltInCategory.OST_Ceilings, "Потолки");
            ceiling.SetParameter(BuiltInParameter.CEILING_HEIGHTABOVELEVEL_PARAM, 0.0);
            return ceiling;
        }
    }

    public class CeilingType : HostObjAttributes
    {
    }

    internal static class HostCreate
    {
        internal static void Check(Document document, ElementId typeId, ElementId levelId)
        {
            document.CheckModifiable();

            if (!(document.GetElement(typeId) is ElementType) || !(document.GetElement(levelId) is Level))
            {
                throw new Autodesk.Revit.Exceptions.ArgumentException("The type or the level is not valid.");
            }
        }

        internal static T Add<T>(Document document, T element, BuiltInCategory category, string name)
            where T : Element
        {
            element.Category = document.Settings.Categories.FirstOrDefault(c => c.BuiltInCategory == category) ?? new Category(category, name);
            document.Add(element);
            DefinitionBindingMapIterator it = document.ParameterBindings.ForwardIterator();
            while (it.MoveNext())
            {
                if (it.Current is InstanceBinding binding && binding.Categories.Any(c => c.BuiltInCategory == category))
                {
                    element.SetParameter(it.Key.Name, string.Empty);
                }
            }

            return element;
        }
    }
}

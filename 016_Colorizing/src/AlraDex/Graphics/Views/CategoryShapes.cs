/*
 * Sorts a model category, given as the numeric value of its id, into one of the shape buckets of
 * the colorize legend: walls, flat or area-like categories, linear runs, family-based elements, or
 * other. Each case casts a BuiltInCategory member to long so it can match the number directly. The
 * global:: prefix makes Autodesk resolve from the root namespace, whatever names exist inside
 * AlraDex. A null input and every category not listed fall into Other.
 */
namespace AlraDex.Graphics.Views
{
    /// <summary>
    /// Форма категории для легенды раскраски.
    /// </summary>
    public static class CategoryShapes
    {
        /// <summary>
        /// Какой категории в модели соответствует какая форма. Категории, которых нет в списке, и
        /// отсутствующая категория идут в «иное».
        /// </summary>
        public static CategoryShape Of(long? category)
        {
            // A null value means there is no category, and it is treated the same as an unknown
            // one.
            if (category == null)
                return CategoryShape.Other;

            // The switch compares plain numbers. The caller must therefore pass the category id
            // value, which for built-in categories is the negative BuiltInCategory number, not
            // some other key.
            switch (category.Value)
            {
                // Walls are the only category that gets a bucket of its own.
                case (long)global::Autodesk.Revit.DB.BuiltInCategory.OST_Walls:
                    return CategoryShape.Walls;

                // Плоские и площадные: перекрытия, кровли, потолки, помещения, пространства и зоны.
                case (long)global::Autodesk.Revit.DB.BuiltInCategory.OST_Floors:
                case (long)global::Autodesk.Revit.DB.BuiltInCategory.OST_Roofs:
                case (long)global::Autodesk.Revit.DB.BuiltInCategory.OST_Ceilings:
                case (long)global::Autodesk.Revit.DB.BuiltInCategory.OST_Rooms:
                case (long)global::Autodesk.Revit.DB.BuiltInCategory.OST_Areas:
                case (long)global::Autodesk.Revit.DB.BuiltInCategory.OST_MEPSpaces:
                case (long)global::Autodesk.Revit.DB.BuiltInCategory.OST_HVAC_Zones:
                    // Seven categories fall through to this single return. Moving one to another
                    // block changes only its legend shape.
                    return CategoryShape.Slabs;

                // Линейные: балки, воздуховоды, трубы, кабельные лотки и короба.
                case (long)global::Autodesk.Revit.DB.BuiltInCategory.OST_StructuralFraming:
                // Only straight runs count as lines. Their fittings, such as DuctFitting,
                // PipeFitting, CableTrayFitting and ConduitFitting, are listed under Families
                // below.
                case (long)global::Autodesk.Revit.DB.BuiltInCategory.OST_DuctCurves:
                case (long)global::Autodesk.Revit.DB.BuiltInCategory.OST_FlexDuctCurves:
                case (long)global::Autodesk.Revit.DB.BuiltInCategory.OST_PipeCurves:
                case (long)global::Autodesk.Revit.DB.BuiltInCategory.OST_FlexPipeCurves:
                case (long)global::Autodesk.Revit.DB.BuiltInCategory.OST_CableTray:
                case (long)global::Autodesk.Revit.DB.BuiltInCategory.OST_Conduit:
                    return CategoryShape.Lines;

                // Семейства: двери, окна, мебель, колонны, оборудование, арматура и приборы.
                case (long)global::Autodesk.Revit.DB.BuiltInCategory.OST_Windows:
                case (long)global::Autodesk.Revit.DB.BuiltInCategory.OST_Doors:
                case (long)global::Autodesk.Revit.DB.BuiltInCategory.OST_Furniture:
                case (long)global::Autodesk.Revit.DB.BuiltInCategory.OST_Columns:
                case (long)global::Autodesk.Revit.DB.BuiltInCategory.OST_GenericModel:
                case (long)global::Autodesk.Revit.DB.BuiltInCategory.OST_Casework:
                case (long)global::Autodesk.Revit.DB.BuiltInCategory.OST_ElectricalEquipment:
                case (long)global::Autodesk.Revit.DB.BuiltInCategory.OST_ElectricalFixtures:
                case (long)global::Autodesk.Revit.DB.BuiltInCategory.OST_FurnitureSystems:
                case (long)global::Autodesk.Revit.DB.BuiltInCategory.OST_LightingFixtures:
                case (long)global::Autodesk.Revit.DB.BuiltInCategory.OST_MechanicalEquipment:
                case (long)global::Autodesk.Revit.DB.BuiltInCategory.OST_PlumbingFixtures:
                case (long)global::Autodesk.Revit.DB.BuiltInCategory.OST_Parking:
                case (long)global::Autodesk.Revit.DB.BuiltInCategory.OST_StructuralColumns:
                case (long)global::Autodesk.Revit.DB.BuiltInCategory.OST_SpecialityEquipment:
                case (long)global::Autodesk.Revit.DB.BuiltInCategory.OST_Planting:
                case (long)global::Autodesk.Revit.DB.BuiltInCategory.OST_Entourage:
                // Duct and pipe fittings, terminals and accessories join the family group, even
                // though their runs are Lines.
                case (long)global::Autodesk.Revit.DB.BuiltInCategory.OST_DuctFitting:
                case (long)global::Autodesk.Revit.DB.BuiltInCategory.OST_DuctTerminal:
                case (long)global::Autodesk.Revit.DB.BuiltInCategory.OST_DuctAccessory:
                case (long)global::Autodesk.Revit.DB.BuiltInCategory.OST_PipeFitting:
                case (long)global::Autodesk.Revit.DB.BuiltInCategory.OST_PipeAccessory:
                case (long)global::Autodesk.Revit.DB.BuiltInCategory.OST_TelephoneDevices:
                case (long)global::Autodesk.Revit.DB.BuiltInCategory.OST_NurseCallDevices:
                case (long)global::Autodesk.Revit.DB.BuiltInCategory.OST_SecurityDevices:
                case (long)global::Autodesk.Revit.DB.BuiltInCategory.OST_CommunicationDevices:
                case (long)global::Autodesk.Revit.DB.BuiltInCategory.OST_DataDevices:
                case (long)global::Autodesk.Revit.DB.BuiltInCategory.OST_FireAlarmDevices:
                case (long)global::Autodesk.Revit.DB.BuiltInCategory.OST_LightingDevices:
                case (long)global::Autodesk.Revit.DB.BuiltInCategory.OST_Sprinklers:
                case (long)global::Autodesk.Revit.DB.BuiltInCategory.OST_CableTrayFitting:
                case (long)global::Autodesk.Revit.DB.BuiltInCategory.OST_ConduitFitting:
                    return CategoryShape.Families;

                // Every other category, including any not listed above, ends here.
                default:
                    return CategoryShape.Other;
            }
        }
    }
}

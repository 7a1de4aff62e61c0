/*
 * Holds the fixed category sets for each scheme kind, plus small helpers over categories. Of(kind)
 * picks the set that SchemeCatalog scans, and IsCovering marks the insulation and lining
 * categories whose elements are grouped but not counted. Word gives the kind's display name, and
 * Of(element) maps an element to its built-in category.
 */
namespace AlraDex.SystemSchemes.Services
{
    using Autodesk.Revit.DB;
    using AlraDex.Core.Elements;
    using AlraDex.SystemSchemes.Models;

    /// <summary>
    /// Категории, из которых кладутся элементы на схему, и их принадлежность к системе.
    /// </summary>
    public static class SchemeCategories
    {
        /// <summary>
        /// The ventilation set includes duct insulation and linings, which IsCovering flags so they
        /// stay with their system without being counted.
        /// </summary>
        private static readonly BuiltInCategory[] Ventilation =
        {
            BuiltInCategory.OST_DuctCurves, BuiltInCategory.OST_FlexDuctCurves, BuiltInCategory.OST_DuctFitting,
            BuiltInCategory.OST_FabricationDuctwork, BuiltInCategory.OST_FabricationHangers,
            BuiltInCategory.OST_DuctTerminal, BuiltInCategory.OST_DuctAccessory, BuiltInCategory.OST_DuctSystem,
            BuiltInCategory.OST_FabricationHangerAccessories,
            BuiltInCategory.OST_MechanicalEquipment, BuiltInCategory.OST_MechanicalEquipmentSet,
            BuiltInCategory.OST_DuctInsulations, BuiltInCategory.OST_DuctLinings
        };

        /// <summary>
        /// Instances removes repeated entries before filtering, so each category here is scanned
        /// once.
        /// </summary>
        private static readonly BuiltInCategory[] Piping =
        {
            BuiltInCategory.OST_PipeCurves, BuiltInCategory.OST_FlexPipeCurves, BuiltInCategory.OST_PipeFitting,
            BuiltInCategory.OST_FabricationPipework, BuiltInCategory.OST_FabricationHangers,
            BuiltInCategory.OST_PipeAccessory,
            BuiltInCategory.OST_PipeInsulations, BuiltInCategory.OST_FabricationHangerAccessories,
            BuiltInCategory.OST_PipeFitting, BuiltInCategory.OST_PipeCurves,
            BuiltInCategory.OST_PipingSystem, BuiltInCategory.OST_FabricationPipework
        };

        /// <summary>
        /// The electrical set is also the source of the parameter choices used for grouping by
        /// value.
        /// </summary>
        private static readonly BuiltInCategory[] Electrical =
        {
            BuiltInCategory.OST_ElectricalCircuit, BuiltInCategory.OST_ElectricalFixtures,
            BuiltInCategory.OST_ElectricalEquipment, BuiltInCategory.OST_ConduitRun, BuiltInCategory.OST_Conduit,
            BuiltInCategory.OST_FabricationConduitwork,
            BuiltInCategory.OST_CableTray, BuiltInCategory.OST_CableTrayFitting,
            BuiltInCategory.OST_FabricationCabletrayWork, BuiltInCategory.OST_ConduitFitting
        };

        /// <summary>Категории, подлежащие схемам заданного вида.</summary>
        public static System.Collections.Generic.IReadOnlyList<BuiltInCategory> Of(SchemeKind kind)
        {
            // Any kind other than Ventilation or Piping gets the electrical set.
            return kind == SchemeKind.Ventilation ? Ventilation : kind == SchemeKind.Piping ? Piping : Electrical;
        }

        /// <summary>
        /// Является ли категория изоляцией или футеровкой. Они относятся к системе
        /// основных элементов и показываются вместе с ними, однако не считаются отдельным объектом.
        /// </summary>
        public static bool IsCovering(BuiltInCategory category)
        {
            // Categories are compared as long numbers, and only these three count as coverings.
            long id = (long)category;
            return id == (long)BuiltInCategory.OST_DuctInsulations
                || id == (long)BuiltInCategory.OST_DuctLinings
                || id == (long)BuiltInCategory.OST_PipeInsulations;
        }

        /// <summary>Название вида для ошибок и отчетов.</summary>
        public static string Word(SchemeKind kind)
        {
            // Same fallback as Of: any other kind is named as electrical.
            return kind == SchemeKind.Ventilation ? "вентиляция" : kind == SchemeKind.Piping ? "трубопроводы" : "электрика";
        }

        /// <summary>Категория элемента; null, если ее не удалось определить.</summary>
        public static BuiltInCategory? Of(Element element)
        {
            Category category = element?.Category;
            // The category id number is cast to BuiltInCategory; the result is null only when the
            // element or its category is null.
            return category == null ? (BuiltInCategory?)null : (BuiltInCategory)ElementIds.Number(category.Id);
        }
    }
}

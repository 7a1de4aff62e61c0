/*
 * Maps each service trade to the element categories, and the label text, that the rest of the code
 * collects and shows. It also reads an element's category as a built-in category value. Any trade
 * that is not ventilation or piping gets the electrical set.
 */
using System.Collections.Generic;
using App.Strings;
using Autodesk.Revit.DB;
using B;

namespace App.Isometry
{
    /// <summary>
    /// The categories whose elements are collected for each trade.
    /// </summary>
    public static class CategoryLists
    {
        private static readonly BuiltInCategory[] Ventilation =
        {
            BuiltInCategory.OST_DuctCurves,
            BuiltInCategory.OST_FlexDuctCurves,
            BuiltInCategory.OST_FabricationDuctwork
        };

        private static readonly BuiltInCategory[] Piping =
        {
            BuiltInCategory.OST_PipeCurves,
            BuiltInCategory.OST_FlexPipeCurves,
            BuiltInCategory.OST_FabricationPipework
        };

        private static readonly BuiltInCategory[] Electrical =
        {
            BuiltInCategory.OST_ElectricalCircuit,
            BuiltInCategory.OST_ElectricalFixtures,
            BuiltInCategory.OST_ElectricalEquipment
        };

        public static IReadOnlyList<BuiltInCategory> GetCategories(ServiceTrade kind)
        {
            // Only ventilation and piping are matched, so every other trade value, including any
            // added later, falls to the electrical list.
            switch (kind)
            {
                case ServiceTrade.Ventilation: return Ventilation;
                case ServiceTrade.Piping: return Piping;
                default: return Electrical;
            }
        }

        public static bool IsSpecialCategory(BuiltInCategory category)
        {
            // True only for three fixed numeric category values, compared through the enum's
            // underlying number.
            return (long)category == -2008123L || (long)category == -2008124L || (long)category == -2008122L;
        }

        public static string GetCategoryLabel(ServiceTrade kind)
        {
            // Follows the same mapping as GetCategories, so the label and the category list for a
            // trade always agree.
            switch (kind)
            {
                case ServiceTrade.Ventilation: return StringTable.GetString96();
                case ServiceTrade.Piping: return StringTable.GetString97();
                default: return StringTable.GetString98();
            }
        }

        /// <summary>Null when the element or its category is missing.</summary>
        public static BuiltInCategory? GetElementCategory(Element element)
        {
            Category category = element?.Category;
            // The category id's numeric value is cast through int to the enum, so a category
            // outside the built-in set still yields a value.
            return category == null ? (BuiltInCategory?)null : (BuiltInCategory)(int)ElementIdConverter.A(category.Id);
        }
    }
}

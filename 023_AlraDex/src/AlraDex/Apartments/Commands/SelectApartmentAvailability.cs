/*
 * Revit asks this class whether to enable the command, and the answer is yes only when a UI
 * document is open and at least one of the selected categories has the rooms category id.
 */
using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;

namespace AlraDex.Apartments.Commands
{
    /// <summary>
    /// Enables the command only when the selected categories include rooms.
    /// </summary>
    public class SelectApartmentAvailability : IExternalCommandAvailability
    {
        public bool IsCommandAvailable(
            UIApplication applicationData,
            CategorySet selectedCategories)
        {
            // Without an active UI document there is no model to act on, so the command stays
            // disabled whatever is selected.
            if (applicationData == null || applicationData.ActiveUIDocument == null)
            {
                return false;
            }
            if (selectedCategories == null || selectedCategories.IsEmpty)
            {
                return false;
            }
            ElementId roomsCategoryId = new ElementId(BuiltInCategory.OST_Rooms);
            // Categories are matched by id, not by object identity, and a null entry in the set is
            // skipped instead of throwing.
            foreach (Category category in selectedCategories)
            {
                if (category != null && category.Id.Equals(roomsCategoryId))
                {
                    return true;
                }
            }
            return false;
        }
    }
}

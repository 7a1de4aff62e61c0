/*
 * Reports every external command as available, whatever the application state or the selected
 * categories.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace AlraDex.Core
{
  public class AlwaysAvailable : IExternalCommandAvailability
  {
    public bool IsCommandAvailable(UIApplication applicationData, CategorySet selectedCategories)
    {
      return true;
    }
  }
}

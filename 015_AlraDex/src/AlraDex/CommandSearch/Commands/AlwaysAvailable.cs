namespace AlraDex.CommandSearch.Commands
{
	using Autodesk.Revit.UI;

	/// <summary>
	/// Availability that allows the command at all times.
	/// </summary>
	public class AlwaysAvailable : IExternalCommandAvailability
	{
		/// <summary>
		/// Both arguments are ignored, so the command is enabled even with no document open.
		/// </summary>
		public bool IsCommandAvailable(UIApplication applicationData, Autodesk.Revit.DB.CategorySet selectedCategories)
		{
			return true;
		}
	}
}

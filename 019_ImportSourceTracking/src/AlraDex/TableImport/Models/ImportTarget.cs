/*
 * Two import targets: create a new view or use an existing view.
 */
namespace AlraDex.TableImport.Models
{
	public enum ImportTarget
	{
		CreateView,
		ExistingView
	}

}

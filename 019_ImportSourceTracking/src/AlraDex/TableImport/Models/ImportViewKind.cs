/*
 * Three view kinds for an import: drafting, legend or schedule.
 */
namespace AlraDex.TableImport.Models
{
	public enum ImportViewKind
	{
		Drafting,
		Legend,
		Schedule
	}

}

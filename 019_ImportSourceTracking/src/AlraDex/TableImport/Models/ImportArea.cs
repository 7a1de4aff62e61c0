/*
 * Lists three import area options: used cells, print area, or a custom area.
 */
namespace AlraDex.TableImport.Models
{
	public enum ImportArea
	{
		UsedCells,
		PrintArea,
		Custom
	}

}

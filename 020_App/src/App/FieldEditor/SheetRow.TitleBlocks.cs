using AlraDex.Core.Elements;

namespace App.FieldEditor;

// The same sheet row as the title-block editor lists it: built from a SheetRecord and keyed by the sheet's number id.
public partial class SheetRow
{
	public SheetRow()
	{
	}

	public SheetRow(SheetRecord record, bool isChecked)
	{
		Id = ElementIds.From(record.Key);
		Name = record.Name;
		OldNumber = record.Number;
		_isChecked = isChecked;
	}

	public long Key => ElementIds.Number(Id);

	public string Number => OldNumber;

	public string Label => Display;

	public void Refresh(SheetRecord record)
	{
		SetNames(record.Name, record.Number);
	}
}

/*
 * Holds one row's element id, name, old number and editable new number as a bindable row, raising
 * PropertyChanged with property names fetched from StringTable. IsChecked starts true and, only
 * when it actually changes, raises its notification and then fires Toggled.
 */
using System;
using System.ComponentModel;
using Autodesk.Revit.DB;
using TextData;
namespace App.FieldEditor;

public partial class SheetRow : INotifyPropertyChanged
{
	private bool _isChecked = true;

	private string _newNumber = string.Empty;

	public event Action Toggled;

	public event PropertyChangedEventHandler PropertyChanged;

	public override string ToString()
	{
		return Name ?? string.Empty;
	}

	public ElementId Id
	{
		get;
		set;
	}

	public string Name
	{
		get;
		set;
	}

	public string OldNumber
	{
		get;
		set;
	}

	/// <summary>
	/// Returns false and raises nothing when both values already match; otherwise stores both,
	/// raises four change notifications and returns true, so callers can tell whether an update
	/// happened.
	/// </summary>
	public bool SetNames(string name, string oldNumber)
	{
		if (Name == name && OldNumber == oldNumber)
		{
			return false;
		}
		Name = name;
		OldNumber = oldNumber;
		PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(StringTable.Text062()));
		PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(StringTable.Text116()));
		PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(StringTable.Text117()));
		PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(StringTable.Text064()));
		return true;
	}

	public bool IsChecked
	{
		get
		{
			return _isChecked;
		}
		set
		{
			if (_isChecked != value)
			{
				_isChecked = value;
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(StringTable.Text060()));
				this.Toggled?.Invoke();
			}
		}
	}

	public string NewNumber
	{
		get
		{
			return _newNumber;
		}
		set
		{
			// Unlike IsChecked, this notifies on every assignment, even when the value is
			// unchanged.
			_newNumber = value;
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(StringTable.Text118()));
		}
	}

	public string Display => OldNumber + StringTable.Text119() + Name;

	public string SearchBlob => OldNumber + StringTable.Text059() + Name;
}

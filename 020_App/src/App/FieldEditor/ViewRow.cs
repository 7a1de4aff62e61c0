/*
 * Holds one row's element id, unique id, name, kind and sort key as a bindable row with a favorite
 * flag. Setting IsFavorite to a different value raises PropertyChanged and then fires Toggled.
 * SearchBlob joins Name and Kind with a StringTable separator.
 */
using System;
using System.ComponentModel;
using Autodesk.Revit.DB;
using TextData;

namespace App.FieldEditor;

public class ViewRow : INotifyPropertyChanged
{
	private bool _isFavorite;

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

	public string UniqueId
	{
		get;
		set;
	}

	public string Name
	{
		get;
		set;
	}

	public string Kind
	{
		get;
		set;
	}

	/// <summary>
	/// Starts empty, unlike Name and Kind, which start null.
	/// </summary>
	public string SortKey
	{
		get;
		set;
	} = string.Empty;


	/// <summary>
	/// Returns false without notifying when name, kind and sort key all match; otherwise stores all
	/// three, raises five change notifications and returns true.
	/// </summary>
	public bool SetDetails(string name, string kind, string sortKey)
	{
		if (Name == name && Kind == kind && SortKey == sortKey)
		{
			return false;
		}
		Name = name;
		Kind = kind;
		SortKey = sortKey;
		PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(StringTable.Text062()));
		PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(StringTable.Text120()));
		PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(StringTable.Text117()));
		PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(StringTable.Text121()));
		PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(StringTable.Text064()));
		return true;
	}

	public bool IsFavorite
	{
		get
		{
			return _isFavorite;
		}
		set
		{
			if (_isFavorite != value)
			{
				_isFavorite = value;
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(StringTable.Text122()));
				this.Toggled?.Invoke();
			}
		}
	}

	public string Display => Name;

	public string Detail => Kind;

	public string SearchBlob => Name + StringTable.Text059() + Kind;
}

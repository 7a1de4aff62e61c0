/*
 * Wraps a FilterChoice as a checkable list entry whose text properties forward to the choice and
 * fall back to empty strings when none is set. Assigning Row raises change notifications for six
 * property names from Localization.Labels so bound views refresh every derived value; IsChecked
 * starts false and notifies only when it actually changes.
 */
using System.ComponentModel;
using Autodesk.Revit.DB;

namespace ViewFilters;

public class FilterItem : INotifyPropertyChanged
{
	private FilterChoice _row;

	private bool _isChecked;

	public override string ToString()
	{
		return Display ?? string.Empty;
	}

	public FilterChoice Row
	{
		get
		{
			return _row;
		}
		set
		{
			_row = value;
			OnPropertyChanged(Localization.Labels.j());
			OnPropertyChanged(Localization.Labels.K());
			OnPropertyChanged(Localization.Labels.k());
			OnPropertyChanged(Localization.Labels.L());
			OnPropertyChanged(Localization.Labels.l());
			OnPropertyChanged(Localization.Labels.M());
		}
	}

	public string Display
	{
		get
		{
			if (Row == null)
			{
				return string.Empty;
			}
			return Row.Display;
		}
	}

	public string Title
	{
		get
		{
			if (Row == null)
			{
				return string.Empty;
			}
			return Row.Title;
		}
	}

	public string Kind
	{
		get
		{
			if (Row == null)
			{
				return string.Empty;
			}
			return Row.Kind;
		}
	}

	public bool Applied
	{
		get
		{
			// False when there is no choice, which also leaves AppliedText empty.
			return Row != null && Row.Applied;
		}
	}

	public string AppliedText
	{
		get
		{
			if (!Applied)
			{
				return string.Empty;
			}
			return Localization.Labels.m();
		}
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
				OnPropertyChanged(Localization.Labels.N());
			}
		}
	}

	public event PropertyChangedEventHandler PropertyChanged;

	private void OnPropertyChanged(string propertyName)
	{
		PropertyChangedEventHandler handler = this.PropertyChanged;
		if (handler != null)
		{
			handler(this, new PropertyChangedEventArgs(propertyName));
		}
	}
}

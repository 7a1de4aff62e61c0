/*
 * Wraps one element entry for a checkable list, backed by either an override row or a hidden row.
 * Every read-only property reads from Row when it is set, otherwise from Hidden, otherwise an
 * empty string (or null for Id), so Row wins when both are assigned. Setting either row raises
 * change notifications for the derived values, and IsChecked notifies only on a real change.
 */
using System.ComponentModel;
using Autodesk.Revit.DB;

namespace ViewFilters;

public class ElementFilterItem : INotifyPropertyChanged
{
	private OverrideElementRow _row;

	private HiddenElementRow _hidden;

	/// <summary>
	/// Starts true, so a new item counts as selected until the user clears it.
	/// </summary>
	private bool _isChecked = true;

	public override string ToString()
	{
		return Display ?? string.Empty;
	}

	public OverrideElementRow Row
	{
		get
		{
			return _row;
		}
		set
		{
			_row = value;
			RaiseRowChanged();
		}
	}

	public HiddenElementRow Hidden
	{
		get
		{
			return _hidden;
		}
		set
		{
			_hidden = value;
			RaiseRowChanged();
		}
	}

	public string Display
	{
		get
		{
			if (Row == null)
			{
				if (Hidden == null)
				{
					return string.Empty;
				}
				return Hidden.Display;
			}
			return Row.Display;
		}
	}

	public string What
	{
		get
		{
			if (Row == null)
			{
				if (Hidden == null)
				{
					return string.Empty;
				}
				// A hidden row shows one of two fixed labels chosen by its Annotation flag, while
				// an override row supplies its own text.
				if (!Hidden.Annotation)
				{
					return Localization.Labels.n();
				}
				return Localization.Labels.O();
			}
			return Row.What;
		}
	}

	public ElementId Id
	{
		get
		{
			if (Row == null)
			{
				if (Hidden == null)
				{
					// Null when neither row is set, so callers must check before using it.
					return null;
				}
				return Hidden.Id;
			}
			return Row.Id;
		}
	}

	/// <summary>
	/// Orders by category, then name; an item with no row compares using empty strings for both.
	/// </summary>
	public static int CompareByName(ElementFilterItem left, ElementFilterItem right)
	{
		return ElementNameComparer.CompareCategoryAndName(left.CategoryName, left.ElementName, right.CategoryName, right.ElementName);
	}

	private string CategoryName
	{
		get
		{
			if (Row == null)
			{
				if (Hidden == null)
				{
					return string.Empty;
				}
				return Hidden.Category;
			}
			return Row.Category;
		}
	}

	private string ElementName
	{
		get
		{
			if (Row == null)
			{
				if (Hidden == null)
				{
					return string.Empty;
				}
				return Hidden.Name;
			}
			return Row.Name;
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

	/// <summary>
	/// Raises three property names from Localization.Labels so bindings re-read values derived from
	/// either row.
	/// </summary>
	private void RaiseRowChanged()
	{
		OnPropertyChanged(Localization.Labels.K());
		OnPropertyChanged(Localization.Labels.o());
		OnPropertyChanged(Localization.Labels.P());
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

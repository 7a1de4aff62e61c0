/*
 * Row objects for the WPF lists of the filter and override tools. ViewItem wraps one view row with
 * its check box. OverrideItem wraps either a personal override row or a hidden-element row and
 * exposes the same Display, What and Id for both. Computed properties have no backing fields, so
 * setting a row raises change notifications for everything derived from it. ViewItem starts
 * unchecked, while OverrideItem starts checked.
 */
using System;
using System.ComponentModel;
using AlraDex.Core.Views;
using AlraDex.ViewFilters.Services;

namespace AlraDex.ViewFilters.ViewModels;

/// <summary>
/// Adds no behaviour; it only forwards the execute action and the optional canExecute predicate to
/// RevitCommand.
/// </summary>
public class RelayCommand : RevitCommand
{
	public RelayCommand(Action<object> execute, Predicate<object>? canExecute = null)
		: base(execute, canExecute)
	{
	}
}

/// <summary>
/// Строка списка видов с отметкой «применён».
/// </summary>
public class ViewItem : INotifyPropertyChanged
{
	private ViewRow? _row;

	private bool _isChecked;

	public event PropertyChangedEventHandler? PropertyChanged;

	public ViewRow? Row
	{
		get
		{
			return _row;
		}
		set
		{
			// Display, Applied and AppliedText are all read through Row, so each is announced on
			// every set, even when the same row is assigned again.
			_row = value;
			Notify("Row");
			Notify("Display");
			Notify("Applied");
			Notify("AppliedText");
		}
	}

	public string Display
	{
		get
		{
			return Row != null ? Row.Display : string.Empty;
		}
	}

	public bool Applied
	{
		get
		{
			// A missing row counts as not applied, which also leaves AppliedText empty.
			return Row != null && Row.Applied;
		}
	}

	public string AppliedText
	{
		get
		{
			return Applied ? "применён" : string.Empty;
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
			// The event is raised only on a real change, which keeps two-way bindings from echoing
			// back.
			if (_isChecked != value)
			{
				_isChecked = value;
				Notify("IsChecked");
			}
		}
	}

	public override string ToString()
	{
		return Display ?? string.Empty;
	}

	private void Notify(string name)
	{
		// The handler is copied to a local first, so an unsubscribe between the null check and the
		// call cannot leave it null.
		PropertyChangedEventHandler? propertyChanged = this.PropertyChanged;
		if (propertyChanged != null)
		{
			propertyChanged(this, new PropertyChangedEventArgs(name));
		}
	}
}

/// <summary>
/// Строка списка: держит либо личное переопределение элемента, либо элемент,
/// скрытый на виде поштучно.
/// </summary>
public class OverrideItem : INotifyPropertyChanged
{
	private OverrideRow? _row;

	private HiddenRow? _hidden;

	/// <summary>
	/// Starts checked, so every found element is selected by default for show or reset.
	/// </summary>
	private bool _isChecked = true;

	public event PropertyChangedEventHandler? PropertyChanged;

	public OverrideRow? Row
	{
		get
		{
			return _row;
		}
		set
		{
			_row = value;
			Changed();
		}
	}

	/// <summary>
	/// Элемент, скрытый поштучно на виде.
	/// </summary>
	public HiddenRow? Hidden
	{
		get
		{
			return _hidden;
		}
		set
		{
			_hidden = value;
			Changed();
		}
	}

	public string Display
	{
		get
		{
			// Row takes precedence: when both rows are set, the Hidden row is ignored here and in
			// What, Id and the sort keys.
			if (Row != null)
			{
				return Row.Display;
			}
			if (Hidden != null)
			{
				return Hidden.Display;
			}
			return string.Empty;
		}
	}

	public string What
	{
		get
		{
			if (Row != null)
			{
				return Row.What;
			}
			if (Hidden != null)
			{
				return Hidden.Annotation ? "аннотация вида" : "элемент модели";
			}
			return string.Empty;
		}
	}

	public Autodesk.Revit.DB.ElementId? Id
	{
		get
		{
			if (Row != null)
			{
				return Row.Id;
			}
			// Returns null when neither row is set.
			return Hidden?.Id;
		}
	}

	/// <summary>
	/// Базовое правило списка: по категории, потом по имени.
	/// </summary>
	public static int Order(OverrideItem first, OverrideItem second)
	{
		// Passes category then element name for both items, so the method fits a Comparison
		// delegate for List.Sort.
		return ListOrder.Compare(first.CategoryName, first.ElementName, second.CategoryName, second.ElementName);
	}

	private string CategoryName
	{
		get
		{
			if (Row != null)
			{
				return Row.Category;
			}
			return Hidden != null ? Hidden.Category : string.Empty;
		}
	}

	private string ElementName
	{
		get
		{
			if (Row != null)
			{
				return Row.Name;
			}
			return Hidden != null ? Hidden.Name : string.Empty;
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
				Notify("IsChecked");
			}
		}
	}

	public override string ToString()
	{
		return Display ?? string.Empty;
	}

	/// <summary>
	/// IsChecked is not raised here, because it is independent of which row is held.
	/// </summary>
	private void Changed()
	{
		Notify("Display");
		Notify("What");
		Notify("Id");
	}

	private void Notify(string name)
	{
		PropertyChangedEventHandler? propertyChanged = this.PropertyChanged;
		if (propertyChanged != null)
		{
			propertyChanged(this, new PropertyChangedEventArgs(name));
		}
	}
}

/*
 * Holds one checkable list entry whose check state and detail text notify bound views through
 * PropertyChanged, and whose check toggle also fires Toggled so an owner can react. ApplyParameter
 * copies the display, search and detail values from a ParameterListItem, raising a change notice
 * for Display or Detail only when the value differs.
 */
using System;
using System.ComponentModel;
using App.Strings;
using Autodesk.Revit.DB;
namespace App.Markers
{
	public class ParameterItem : INotifyPropertyChanged
	{
		private bool _isChecked;
		private string _detail;
		public override string ToString()
		{
			return Display ?? string.Empty;
		}
		public bool IsChecked
		{
			get
			{
				return _isChecked;
			}
			set
			{
				// Only a real change raises the notice and fires Toggled, so assigning the current
				// value again triggers nothing.
				if (_isChecked != value)
				{
					_isChecked = value;
					this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(StringTable.GetText29()));
					Toggled?.Invoke();
				}
			}
		}
		public string Display { get; set; }
		public string Detail
		{
			get
			{
				return _detail;
			}
			set
			{
				if (_detail != value)
				{
					_detail = value;
					this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(StringTable.GetText31()));
				}
			}
		}
		public string SearchBlob { get; set; }
		public ParameterListItem Param { get; set; }
		public Category Category { get; set; }
		public void ApplyParameter(ParameterListItem param)
		{
			// A null argument leaves the item unchanged.
			if (param != null)
			{
				Param = param;
				if (Display != param.Display)
				{
					Display = param.Display;
					this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(StringTable.GetText30()));
				}
				SearchBlob = param.SearchBlob;
				Detail = param.Detail;
			}
		}
		public event Action Toggled;
		public event PropertyChangedEventHandler PropertyChanged;
	}
}

/*
 * Holds one WorksetInfo snapshot as bindable state. UpdateFrom pushes a newer snapshot through
 * private setters, and each setter raises events only when its value differs. A setter also raises
 * extra names that are shared with other setters whose values feed the same display text. A
 * pending rename lives in EditName, apart from Name, so a refresh does not wipe an edit in
 * progress. The caller chooses whether the refresh overwrites visibility, and the element count is
 * replaced only when the snapshot carries one.
 */
namespace RevitElementAudit
{
	using System;
	using System.ComponentModel;
	using System.Runtime.CompilerServices;
	using App.Strings;
	using AlraDex.Worksets.Services;
	using Autodesk.Revit.DB;

	/// <summary>View model for one workset row. Name and visibility are editable, <see cref="IsChecked"/>
	/// marks the row as selected, the rest is display state. A new name is staged in <see
	/// cref="EditName"/>.</summary>
	public class WorksetItem : IWorksetRow, INotifyPropertyChanged
	{
		private string _name;
		private bool _isOpen;
		private bool _isActive;
		private int _elementCount;
		private string _owner;
		private bool _isEditable;
		private bool _heldByOther;
		private string _editName;
		private bool _visibleInNewViews;
		private bool _isChecked;

		public WorksetItem(WorksetInfo Info)
		{
			Id = Info.Id;
			_name = Info.Name;
			// EditName starts equal to Name, so IsRenamed starts false.
			_editName = Info.Name;
			_isOpen = Info.IsOpen;
			_isActive = Info.IsActive;
			_visibleInNewViews = Info.VisibleInNewViews;
			_elementCount = Info.ElementCount;
			_owner = Info.Owner;
			_isEditable = Info.IsEditable;
			_heldByOther = Info.HeldByOther;
		}

		/// <summary>The workset id.</summary>
		public WorksetId Id { get; }

		public string Name
		{
			get => _name;
			private set
			{
				// The Name and EditName setters both raise StringValue81, and those two values are
				// what IsRenamed compares.
				if (_name == value) return;
				_name = value;
				OnPropertyChanged(StringTable.StringValue83());
				OnPropertyChanged(StringTable.StringValue170());
				OnPropertyChanged(StringTable.StringValue81());
			}
		}

		public bool IsOpen
		{
			get => _isOpen;
			private set
			{
				if (_isOpen == value) return;
				_isOpen = value;
				// The IsOpen and ElementCount setters both raise StringValue172, and those two
				// values are what CountText reads.
				OnPropertyChanged(StringTable.StringValue171());
				// IsOpen and IsActive both call this because StateText, and through it HasState,
				// reads both values.
				NotifyStateChanged();
				OnPropertyChanged(StringTable.StringValue172());
			}
		}

		public bool IsActive
		{
			get => _isActive;
			private set
			{
				if (_isActive == value) return;
				_isActive = value;
				OnPropertyChanged(StringTable.StringValue173());
				NotifyStateChanged();
			}
		}

		public int ElementCount
		{
			get => _elementCount;
			private set
			{
				if (_elementCount == value) return;
				_elementCount = value;
				OnPropertyChanged(StringTable.StringValue174());
				OnPropertyChanged(StringTable.StringValue172());
			}
		}

		public string Owner
		{
			get => _owner;
			private set
			{
				if (_owner == value) return;
				_owner = value;
				OnPropertyChanged(StringTable.StringValue175());
				OnPropertyChanged(StringTable.StringValue176());
				OnPropertyChanged(StringTable.StringValue177());
			}
		}

		public bool IsEditable
		{
			get => _isEditable;
			private set
			{
				if (_isEditable != value)
				{
					_isEditable = value;
					OnPropertyChanged(StringTable.StringValue178());
				}
			}
		}

		public bool HeldByOther
		{
			get => _heldByOther;
			private set
			{
				if (_heldByOther != value)
				{
					_heldByOther = value;
					OnPropertyChanged(StringTable.StringValue179());
				}
			}
		}

		public void UpdateFrom(WorksetInfo Info, bool keepVisibility)
		{
			if (Info == null) return;
			// Refresh resets the edit field to the stored name unless the user is mid-edit
			bool flag = IsRenamed;
			Name = Info.Name;
			if (!flag) EditName = Info.Name;
			IsOpen = Info.IsOpen;
			IsActive = Info.IsActive;
			Owner = Info.Owner;
			IsEditable = Info.IsEditable;
			HeldByOther = Info.HeldByOther;
			// When the snapshot is not counted, the previous count stays, including one set
			// through SetElementCount.
			if (Info.Counted) ElementCount = Info.ElementCount;
			// Passing keepVisibility as true keeps a VisibleInNewViews toggle that has not been
			// written back yet.
			if (!keepVisibility) VisibleInNewViews = Info.VisibleInNewViews;
		}

		public void SetElementCount(int count)
		{
			ElementCount = count;
		}

		private void NotifyStateChanged()
		{
			OnPropertyChanged(StringTable.StringValue180());
			OnPropertyChanged(StringTable.StringValue181());
		}

		/// <summary>Proposed name, staged until the change is committed.</summary>
		public string EditName
		{
			get => _editName;
			set
			{
				if (_editName == value) return;
				_editName = value;
				OnPropertyChanged(StringTable.StringValue182());
				OnPropertyChanged(StringTable.StringValue81());
			}
		}

		/// <summary>True if the trimmed, non-blank <see cref="EditName"/> differs from the current name.</summary>
		public bool IsRenamed => !string.IsNullOrWhiteSpace(_editName) && _editName.Trim() != Name;

		public bool VisibleInNewViews
		{
			get => _visibleInNewViews;
			set
			{
				if (_visibleInNewViews == value) return;
				_visibleInNewViews = value;
				OnPropertyChanged(StringTable.StringValue82());
			}
		}

		public bool IsChecked
		{
			get => _isChecked;
			set
			{
				if (_isChecked != value)
				{
					_isChecked = value;
					OnPropertyChanged(StringTable.StringValue52());
				}
			}
		}

		public string CountText
		{
			get
			{
				if (IsOpen)
				{
					// An open workset with 12 elements gives the prefix followed by "12". A
					// negative count gives its own text.
					if (ElementCount >= 0) return StringTable.StringValue51() + ElementCount;
					return StringTable.StringValue183();
				}
				// A closed workset gets this text whatever its element count is.
				return StringTable.StringValue184();
			}
		}

		public string StateText
		{
			get
			{
				// Active is checked first, so an active workset never shows the closed text. Open
				// and inactive returns null, which makes HasState false.
				if (IsActive) return StringTable.StringValue185();
				if (!IsOpen) return StringTable.StringValue186();
				return null;
			}
		}

		public bool HasState => StateText != null;

		public bool HasOwner => !string.IsNullOrEmpty(Owner);

		/// <summary>
		/// The text is built even when Owner is null or empty, and HasOwner reports that case
		/// separately.
		/// </summary>
		public string OwnerText => StringTable.StringValue187() + Owner;

		public string SearchBlob => Name ?? string.Empty;

		public override string ToString()
		{
			// Unlike SearchBlob, this can return null.
			return Name;
		}

		public event PropertyChangedEventHandler PropertyChanged;

		private void OnPropertyChanged(string propertyName)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}
	}
}

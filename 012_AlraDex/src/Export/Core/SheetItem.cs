/*
 * Wraps one Revit sheet as a bindable row holding its number, name, selection, detected format,
 * paper, orientation, size and color override, and raises PropertyChanged on each change. An item
 * comes either from a live ViewSheet or from a stored key with names. Refresh, Update and FindIn
 * later re-read the names or re-resolve the sheet from a document. Name changes all pass through
 * ApplyNames, so the stored values and the extra change notification stay in step.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Autodesk.Revit.DB;
using B;
using AlraDex.SheetExport.Models;
using AlraDex.Core.Elements;

namespace Export.Core
{
	public class SheetItem : INotifyPropertyChanged
	{
		private string _sheetNumber;

		private string _sheetName;

		private string _detectedFormat = StringResources.StringPool.GetString124();

		private bool _isSelected;

		private string _isoFormat;

		private string _selectedPaperName;

		private PageOrientation _orientation;

		private string _orientationText = string.Empty;

		private bool _needsManual;

		private double _widthMm;

		private double _heightMm;

		private ColorMode? _colorOverride;

		public ViewSheet Sheet { get; private set; }

		public ElementId Id { get; }

		public long Key { get; }

		/// <summary>
		/// Lookups ignore case, so keys that differ only in letter case share one entry.
		/// </summary>
		public Dictionary<string, string> NameValues { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

		public SheetItem(ViewSheet sheet)
		{
			Sheet = sheet;
			Id = sheet.Id;
			Key = ElementIds.Number(sheet.Id);
			_sheetNumber = sheet.SheetNumber;
			_sheetName = sheet.Name;
		}

		/// <summary>
		/// Builds an item without a ViewSheet, so Sheet and Id stay null. Update then returns false
		/// until Refresh supplies a sheet.
		/// </summary>
		public SheetItem(long key, string sheetNumber, string sheetName)
		{
			Key = key;
			_sheetNumber = sheetNumber;
			_sheetName = sheetName;
		}

		public void SetNames(string sheetNumber, string sheetName)
		{
			this.ApplyNames(sheetNumber, sheetName);
		}

		/// <summary>
		/// A null argument keeps the current Sheet. The result is true only when the sheet's number
		/// or name differs from the stored one.
		/// </summary>
		public bool Refresh(ViewSheet sheet)
		{
			if (sheet != null)
			{
				Sheet = sheet;
			}
			return this.Update();
		}

		/// <summary>
		/// Resolves Id in the given document and caches the sheet on success. A null document, a
		/// non-sheet element, an invalid object or any exception yields null and leaves Sheet
		/// unchanged.
		/// </summary>
		public ViewSheet FindIn(Document document)
		{
			try
			{
				ViewSheet sheet = document?.GetElement(Id) as ViewSheet;
				if (sheet == null || !((Element)sheet).IsValidObject)
				{
					return null;
				}
				Sheet = sheet;
				return sheet;
			}
			catch
			{
				return null;
			}
		}

		public string Label
		{
			get
			{
				// Null parts count as empty before they are joined with a pooled separator, and
				// whitespace at either end is trimmed.
				return ((SheetNumber ?? string.Empty) + StringResources.StringPool.GetString312() + (SheetName ?? string.Empty)).Trim();
			}
		}

		public string SheetNumber
		{
			get
			{
				return _sheetNumber;
			}
			private set
			{
				this.SetField(ref _sheetNumber, value, StringResources.StringPool.GetString223());
			}
		}

		public string SheetName
		{
			get
			{
				return _sheetName;
			}
			private set
			{
				this.SetField(ref _sheetName, value, StringResources.StringPool.GetString224());
			}
		}

		/// <summary>
		/// Returns false when there is no valid sheet or when reading it throws. Otherwise it
		/// reports whether ApplyNames saw a change.
		/// </summary>
		public bool Update()
		{
			try
			{
				if (Sheet == null || !((Element)Sheet).IsValidObject)
				{
					return false;
				}
				return this.ApplyNames(Sheet.SheetNumber, ((Element)Sheet).Name);
			}
			catch
			{
				return false;
			}
		}

		private bool ApplyNames(string sheetNumber, string sheetName)
		{
			// The comparison is made before assigning, because the setters overwrite the fields
			// and would hide the difference.
			bool result = !string.Equals(sheetNumber, _sheetNumber) || !string.Equals(sheetName, _sheetName);
			SheetNumber = sheetNumber;
			SheetName = sheetName;
			if (result)
			{
				// Sends one more notification under a pooled property name, and sends it only once
				// per call even when both names changed.
				this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(StringResources.StringPool.GetString222()));
			}
			return result;
		}

		public bool IsSelected
		{
			get
			{
				return _isSelected;
			}
			set
			{
				this.SetField(ref _isSelected, value, StringResources.StringPool.GetString144());
			}
		}

		public string DetectedFormat
		{
			get
			{
				return _detectedFormat;
			}
			set
			{
				this.SetField(ref _detectedFormat, value, StringResources.StringPool.GetString383());
			}
		}

		public string IsoFormat
		{
			get
			{
				return _isoFormat;
			}
			set
			{
				this.SetField(ref _isoFormat, value, StringResources.StringPool.GetString384());
			}
		}

		public string SelectedPaperName
		{
			get
			{
				return _selectedPaperName;
			}
			set
			{
				this.SetField(ref _selectedPaperName, value, StringResources.StringPool.GetString385());
			}
		}

		public PageOrientation Orientation
		{
			get
			{
				return _orientation;
			}
			set
			{
				this.SetField(ref _orientation, value, StringResources.StringPool.GetString386());
			}
		}

		public bool NeedsManual
		{
			get
			{
				return _needsManual;
			}
			set
			{
				this.SetField(ref _needsManual, value, StringResources.StringPool.GetString387());
			}
		}

		public double WidthMm
		{
			get
			{
				return _widthMm;
			}
			set
			{
				this.SetField(ref _widthMm, value, StringResources.StringPool.GetString388());
			}
		}

		public double HeightMm
		{
			get
			{
				return _heightMm;
			}
			set
			{
				this.SetField(ref _heightMm, value, StringResources.StringPool.GetString389());
			}
		}

		public string OrientationText
		{
			get
			{
				return _orientationText;
			}
			set
			{
				this.SetField(ref _orientationText, value, StringResources.StringPool.GetString390());
			}
		}

		public ColorMode? ColorOverride
		{
			get
			{
				return _colorOverride;
			}
			set
			{
				this.SetField(ref _colorOverride, value, StringResources.StringPool.GetString391());
			}
		}

		public string GetValue(string name)
		{
			string value;
			if (name == null || !NameValues.TryGetValue(name, out value))
			{
				return null;
			}
			return value;
		}

		public string Discipline
		{
			get
			{
				return ExtractDiscipline(SheetNumber);
			}
		}

		private static string ExtractDiscipline(string sheetNumber)
		{
			if (string.IsNullOrWhiteSpace(sheetNumber))
			{
				return StringResources.StringPool.GetString392();
			}
			// "AR-101" splits at '-' and gives "AR". A separator at index 0, as in "-12", is
			// ignored and the letter scan below runs instead.
			int separatorIndex = sheetNumber.IndexOfAny(new char[3] { '_', '.', '-' });
			if (separatorIndex > 0)
			{
				return sheetNumber.Substring(0, separatorIndex);
			}
			// Without a usable separator, the leading non-digit run is taken, so "AR101" gives
			// "AR". A string such as "101" with no prefix is returned whole, and so is a string
			// with no digits.
			int prefixLength = 0;
			while (prefixLength < sheetNumber.Length && !char.IsDigit(sheetNumber[prefixLength]))
			{
				prefixLength++;
			}
			if (prefixLength <= 0)
			{
				return sheetNumber;
			}
			return sheetNumber.Substring(0, prefixLength);
		}

		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// Assigns and notifies only when the default equality comparer sees a difference. Callers
		/// pass explicit names, so CallerMemberName is not relied on.
		/// </summary>
		private void SetField<T>(ref T field, T value, [CallerMemberName] string name = null)
		{
			if (!EqualityComparer<T>.Default.Equals(field, value))
			{
				field = value;
				this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
			}
		}
	}
}

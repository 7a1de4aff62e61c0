/*
 * Holds the models behind the room finish window. SchemeGeometry maps millimetre offsets and
 * plinth heights to pixel positions on the vertical scheme. Labels builds status and summary
 * strings. RoomEntry and RuleRow wrap a FinishInfo and a RuleDto for binding and raise
 * PropertyChanged on their changes. RoomEntry also raises Toggled when its check state changes,
 * and RuleRow writes edits straight into its RuleDto, storing null text as empty strings.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using B;
using Resources;

namespace RoomFinishes
{
	// Vertical scheme, all values in pixels. 0 = top of the sheet.
	public static class SchemeGeometry
	{
		public const double RoomTopY = 30.0, LevelY = 126.0, SlabTopY = 132.0, SlabBottomY = 20.0;
		public const double MmPerPx = 20.0, MaxOffsetPx = 22.0;
		public const double PlinthWidth = 8.0, PlinthHeight = 14.0;
		public const double PlinthLeftX = 42.0, PlinthRightX = 190.0, PlinthLabelLeft = 43.0, LabelHeight = 14.0;
		/// <summary>
		/// Converts at 20 mm per pixel and clamps to a symmetric range of plus or minus 22 px. For
		/// example, 300 mm gives 15 px, while 1000 mm gives 50 px, which is clamped to 22.
		/// </summary>
		public static double ClampOffsetPx(double offsetMm)
		{ 
			return Math.Max(-22.0, Math.Min(SchemeGeometry.MaxOffsetPx, offsetMm / 20.0)); 
		}
		/// <summary>
		/// Y grows downward, so a positive offset moves up from the level line: 300 mm gives 126 -
		/// 15 = 111.
		/// </summary>
		public static double OffsetToY(double offsetMm)
		{ 
			return SchemeGeometry.LevelY - SchemeGeometry.ClampOffsetPx(offsetMm); 
		}
		/// <summary>
		/// Uses the same mapping as OffsetToY, applied to the value that v.A returns for the height
		/// and option.
		/// </summary>
		public static double PlinthY(double heightMm, bool option)
		{ 
			return SchemeGeometry.LevelY - SchemeGeometry.ClampOffsetPx(v.A(option, heightMm)); 
		}
		/// <summary>
		/// The label sits one label height (14 px) above the plinth line, and PlinthLabelTopY puts
		/// its top edge a further 14 px higher.
		/// </summary>
		public static double PlinthLabelY(double heightMm, bool option)
		{ 
			return SchemeGeometry.PlinthY(heightMm, option) - 14.0; 
		}
		public static double PlinthLabelTopY(double heightMm, bool option)
		{ 
			return SchemeGeometry.PlinthLabelY(heightMm, option) - 14.0; 
		}
	}

	public class RelayCommand: AlraDex.Core.Views.RevitCommand
	{
		public RelayCommand(Action<object> execute, Predicate<object> canExecute = null): base(execute, canExecute)
		{ 
		}
	}

	public class ChoiceItem<TValue>: INotifyPropertyChanged
	{
		private string _display;
		public TValue Value
		{
			get;
			set;
		}
		public string Display
		{
			get{ return _display; }
			// Notifies only on a real change. The constructor sets the field directly, so creating
			// an item raises nothing.
			set{ if (_display == value) return; _display = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(StringTable.GetString94())); }
		}
		public ChoiceItem(TValue value, string display)
		{ 
			this.Value = value;
			this._display = display;
		}
		public override string ToString()
		{
			return Display;
		}
		public event PropertyChangedEventHandler PropertyChanged;
	}

	public static class Labels
	{
		public const string LevelList = "уровень";
		public const string Deleted = "удалено";
		public const string Unplaced = "не размещено";
		public const string SheetList = "лист";
		public const string TitleBlockList = "основная надпись";
		public static string ConcatParts(params string[] parts)
		{ 
			return z.A(parts); 
		}
		public static ChangeLog<long> CreateJoinedCache()
		{
			return new ChangeLog<long>(null, z.A);
		}
		public static string SummarizeList(IList<string> items)
		{
			// A null or empty list gives null. A single item is wrapped on its own, and longer
			// lists get their count followed by z.A over the list with 3 as its second argument.
			if (items == null || items.Count == 0) return null;
			if (items.Count == 1) 
				return StringTable.GetString95() + items[0] + StringTable.GetString96();
			return StringTable.GetString97() + items.Count.ToString() + StringTable.GetString98() + z.A(items, 3, (int rest) => StringTable.GetString375()) + StringTable.GetString75();
		}
		public static string FormatCount(int count)
		{ 
			// Zero or negative counts give null instead of text.
			return count <= 0 ? null : StringTable.GetString99() + count.ToString() + StringTable.GetString75();
		}
		public static string FormatNamed(string name, string type)
		{ 
			return StringTable.GetString100() + name + StringTable.GetString101() + ((type == null) ? (StringTable.GetString75()) : (StringTable.GetString102() + type + StringTable.GetString103())); 
		}
		public static string FormatSingle(string name)
		{ 
			return StringTable.GetString104() + name + StringTable.GetString105();
		}
		/// <summary>
		/// Of the three cache factories, only this one passes FormatLevelCount as the first
		/// argument; CreateJoinedCache and CreatePlainCache pass null.
		/// </summary>
		public static ChangeLog<long> CreateCache()
		{ 
			return new ChangeLog<long>((string kind, int count) => Labels.FormatLevelCount(kind, count), z.A); 
		}
		public static ChangeLog<long> CreatePlainCache()
		{ 
			return new ChangeLog<long>(null, z.A);
		}
		public static string FormatLevelCount(string kind, int count)
		{ 
			return (kind == StringTable.GetString78()) ? (StringTable.GetString107() + count.ToString() + StringTable.GetString75()) : (StringTable.GetString106() + count.ToString() + StringTable.GetString75());
		}
		public static string FormatStatus(int first, int second, int third, int fourth)
		{
			// When second and fourth are both zero and first or third is positive, one fixed
			// message replaces the breakdown. Otherwise each positive count among the first three
			// adds a part, and fourth only gates the shortcut, so all-zero input gives an empty
			// string.
			if (fourth == 0 && (first > 0 || third > 0) && second == 0) return StringTable.GetString85();
			List<string> parts = new List<string>();
			if (first > 0) 
				parts.Add(Labels.FormatLevelCount(StringTable.GetString77(), first));
			if (third > 0) 
				parts.Add(Labels.FormatLevelCount(StringTable.GetString78(), third));
			if (second > 0) 
				parts.Add(StringTable.GetString108() + second.ToString() + StringTable.GetString75());
			return string.Join(StringTable.GetString66(), parts);
		}
		public static string FormatTyped(string name, string type)
		{ 
			// Same null check on type as FormatNamed, but with a different closing text when type
			// is null.
			return StringTable.GetString109() + name + StringTable.GetString110() + ((type == null) ? (StringTable.GetString111()) : (StringTable.GetString102() + type + StringTable.GetString103())); 
		}
		public static string FormatTypedSingle(string name)
		{ 
			return StringTable.GetString109() + name + StringTable.GetString105();
		}
		public static string FormatRef(string name, string reference)
		{ 
			return StringTable.GetString112() + name + StringTable.GetString113() + ((reference == null) ? (StringTable.GetString75()) : (StringTable.GetString114() + reference + StringTable.GetString103())); 
		}
		public static string FormatRefSingle(string name)
		{ 
			return StringTable.GetString112() + name + StringTable.GetString115();
		}
	}

	public class RoomEntry: INotifyPropertyChanged
	{
		private FinishInfo _item;
		private bool _isChecked;
		public override string ToString()
		{
			return Display ?? string.Empty;
		}
		public FinishInfo Item
		{
			get
			{ 
				return this._item; 
			}
			private set
			{ 
				// An empty property name tells bindings that every property may have changed,
				// which covers Display, Detail, CanBuild and the keys derived from Item.
				this._item = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
			}
		}
		public Room Room
		{
			get;
			set;
		}
		public long Key
		{
			get
			{
				// Zero stands for no item; LevelKey follows the same rule.
				return (this.Item == null) ? (0L) : (global::B.ElementIdConverter.A(this.Item.Id));
			}
		}
		public string RoomUid
		{
			get
			{
				return (this.Item == null) ? (null) : (this.Item.UniqueId);
			}
		}
		public long LevelKey
		{
			get
			{
				return (this.Item == null) ? (0L) : (global::B.ElementIdConverter.A(this.Item.LevelId));
			}
		}
		public bool EverBuildable
		{
			get;
			private set;
		}
		public void Assign(FinishInfo info)
		{
			// firstTime is read before Item changes. A non-buildable item is still stored but
			// leaves EverBuildable and the check state alone. Only the first buildable assignment
			// checks the entry, so later reassignments keep whatever check state the user set, and
			// EverBuildable never returns to false.
			bool firstTime = !EverBuildable; this.Item = info;
			if (!CanBuild)
				return;
			this.EverBuildable = true;
			if (firstTime)
				IsChecked = true;
		}
		public bool IsChecked
		{
			get
			{
				return this._isChecked;
			}
			set
			{
				// Equal values return early, so Toggled fires only on an actual change, including
				// the one made by Assign.
				if (this._isChecked == value)
					return;
				this._isChecked = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(StringTable.GetString116()));
				Action handler = this.Toggled;
				if (handler == null) return;
				handler();
			}
		}
		public string Display
		{
			get{ return (this.Item == null) ? (string.Empty) : (this.Item.Display); }
		}
		public string Detail
		{
			get{ return (this.Item == null) ? (string.Empty) : (this.Item.Detail); }
		}
		public bool CanBuild
		{
			get{ return this.Item != null && this.Item.CanBuild; }
		}
		public string SearchBlob
		{
			// Joins Display and Detail with a separator, so a single text search covers both.
			get{ return Display + StringTable.GetString66() + Detail; }
		}
		public event Action Toggled;
		public event PropertyChangedEventHandler PropertyChanged;
	}

	public class RuleRow: INotifyPropertyChanged
	{
		/// <summary>
		/// Keeps the passed type lists by reference and exposes them unchanged.
		/// </summary>
		public RuleRow(RuleDto rule, IList<string> wallTypes, IList<string> floorTypes, IList<string> ceilingTypes)
		{
			this.Rule = rule;
			this.WallTypes = wallTypes;
			this.FloorTypes = floorTypes;
			this.CeilingTypes = ceilingTypes;
		}
		public RuleDto Rule
		{
			get;
		}
		public IList<string> WallTypes
		{
			get;
		}
		public IList<string> FloorTypes
		{
			get;
		}
		public IList<string> CeilingTypes
		{
			get;
		}
		public bool IsDefault
		{
			get{ return this.Rule.IsDefault; }
		}
		public bool KeyEditable
		{
			get{ return !this.Rule.IsDefault; }
		}
		public string Key
		{
			get
			{
				// The default rule shows a fixed label instead of its key, and the setter ignores
				// edits to it, matching KeyEditable.
				return (!this.Rule.IsDefault) ? (this.Rule.Key) : (StringTable.GetString117());
			}
			set
			{ 
				if (this.Rule.IsDefault)
					return;
				this.Rule.Key = ((value == null) ? (string.Empty) : (value));
				OnPropertyChanged(StringTable.GetString118());
			}
		}
		public string WallType
		{
			get{ return this.Rule.WallType; }
			// Null from the binding is stored as an empty string; FloorType, CeilingType and
			// BaseType do the same.
			set{ this.Rule.WallType = ((value == null) ? (string.Empty) : (value)); OnPropertyChanged(StringTable.GetString119()); }
		}
		public string FloorType
		{
			get{ return this.Rule.FloorType; }
			set{ this.Rule.FloorType = ((value == null) ? (string.Empty) : (value)); OnPropertyChanged(StringTable.GetString120()); }
		}
		public string CeilingType
		{
			get{ return this.Rule.CeilingType; }
			set{ this.Rule.CeilingType = ((value == null) ? (string.Empty) : (value)); OnPropertyChanged(StringTable.GetString121()); }
		}
		public string BaseType
		{
			get{ return this.Rule.BaseType; }
			set{ this.Rule.BaseType = ((value == null) ? (string.Empty) : (value)); OnPropertyChanged(StringTable.GetString122()); }
		}
		public string BaseHeight
		{
			get
			{ 
				// Formatted in the current culture, using a format string from StringTable.
				return this.Rule.BaseHeightMm.ToString(StringTable.GetString67(), CultureInfo.CurrentCulture); 
			}
			set
			{
				double height; 
				// Text that does not parse or is not above zero leaves BaseHeightMm unchanged. The
				// change notice is raised anyway, so the binding rereads the stored value; for
				// example, "-5" or "abc" shows the old height again.
				if (NumberParser.TryParseNumber(value, out height) && height > 0.0) 
					this.Rule.BaseHeightMm = height; 
				OnPropertyChanged(StringTable.GetString123());
			}
		}
		private void OnPropertyChanged([CallerMemberName] string name = null)
		{
			// Raises PropertyChanged with the given name, or with the calling member's name when
			// none is passed.
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
		}
		public event PropertyChangedEventHandler PropertyChanged;
	}
}

/*
 * Provides the objects that back lists and bindings for choosing Revit opening family types,
 * candidate openings, groups, parameters and cubes. FamilySymbolItem wraps a FamilySymbol with
 * display text and round and slab flags. CandidateRow wraps an OpeningData and derives its detail
 * and state texts from the Stale, HasTask, Merged and Approved flags. GroupEntry and
 * ParameterOption hold include toggles, and ParameterOption also holds an editable alias. Their
 * setters raise PropertyChanged only when the stored value differs, while
 * CandidateRow.RefreshDisplay raises its notifications unconditionally.
 */
using System.Linq;
using App.Model;


namespace App.Relations
{
	/// <summary>
	/// Hands both delegates to the base command unchanged; canExecute defaults to null.
	/// </summary>
	public class ActionCommand : AlraDex.Core.Views.RevitCommand
	{
		public ActionCommand(System.Action<object> execute, System.Predicate<object> canExecute = null) : base(execute, canExecute)
		{
		}
	}



	
	public class FamilySymbolItem : System.ComponentModel.INotifyPropertyChanged
	{
		private string _display;
		/// <summary>
		/// Id is captured once here and never changes, even when Update later replaces Value with
		/// another symbol. The symbol must be non-null because Id is read directly.
		/// </summary>
		public FamilySymbolItem(Autodesk.Revit.DB.FamilySymbol symbol, string display, bool round)
		{
			Value = symbol;
			Id = symbol.Id;
			_display = display;
			Round = round;
			Slab = IsSlab(symbol);
		}

		public bool Round { get; private set; }

		public bool Slab { get; private set; }

		/// <summary>
		/// Classifies by family name, and a null symbol or family passes a null name. Any exception
		/// from the classifier yields false, so an unclassifiable symbol counts as not a slab.
		/// </summary>
		private static bool IsSlab(Autodesk.Revit.DB.FamilySymbol symbol)
		{
			try
			{
				return OpeningClassifier.ClassifyHost(symbol?.Family?.Name) == HostCategory.Slab;
			}
			catch
			{
				return false;
			}
		}

		public Autodesk.Revit.DB.FamilySymbol Value { get; private set; }

		public Autodesk.Revit.DB.ElementId Id { get; }

		/// <summary>
		/// A null symbol keeps the current Value and Slab but still overwrites Round and Display.
		/// Only a Display change raises PropertyChanged; Round changes silently.
		/// </summary>
		public void Update(Autodesk.Revit.DB.FamilySymbol symbol, string display, bool round)
		{
			if (symbol is not null)
			{
				Value = symbol;
				Slab = IsSlab(symbol);
			}
			Round = round;
			Display = display;
		}

		public string Display
		{
			get
			{
				return _display;
			}
			set
			{
				if (!(_display == value))
				{
					_display = value;
					this.PropertyChanged?.Invoke((object)this, new System.ComponentModel.PropertyChangedEventArgs(Strings.StringTable.GetString55()));
				}
			}
		}

		public override string ToString()
		{
			return Display;
		}

		public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
	}
	public class CandidateRow : System.ComponentModel.INotifyPropertyChanged
	{
		/// <summary>
		/// Shared by every row. Interlocked.Increment gives each new row the next serial, starting
		/// at 1, without duplicates across threads.
		/// </summary>
		private static long _serials;

		private bool _isChecked;

		public override string ToString()
		{
			return Title ?? string.Empty;
		}

		public long Serial { get; } = System.Threading.Interlocked.Increment(ref _serials);

		/// <summary>
		/// Candidate must be assigned first, because ShouldBeChecked and BuildDetail read it. No
		/// handlers are attached yet, so setting IsChecked here notifies nobody.
		/// </summary>
		public CandidateRow(OpeningData candidate)
		{
			Candidate = candidate;
			IsChecked = ShouldBeChecked(candidate);
			Detail = BuildDetail();
		}

		public OpeningData Candidate { get; private set; }

		public string Title => Candidate.Display;

		public string Detail { get; private set; }

		public bool Changed { get; private set; }

		/// <summary>
		/// A candidate without a task is always checked. With a task it is checked only when it is
		/// stale and not approved. For example, HasTask=true, Stale=true, Approved=false gives
		/// true, while Stale=false gives false.
		/// </summary>
		public static bool ShouldBeChecked(OpeningData candidate)
		{
			if (candidate.HasTask)
			{
				return candidate.Stale && !candidate.Approved;
			}
			return true;
		}

		/// <summary>
		/// The check state is recomputed only when the state key moves between buckets, so a manual
		/// tick survives a reassignment within the same bucket. Approved and Merged are not part of
		/// the key. A stale row that the user unticked therefore stays unticked after its candidate
		/// becomes approved.
		/// </summary>
		public void Assign(OpeningData candidate)
		{
			string previousKey = GetStateKey(Candidate);
			Candidate = candidate;
			Changed = false;
			RefreshDisplay();
			if (GetStateKey(candidate) != previousKey)
			{
				IsChecked = ShouldBeChecked(candidate);
			}
		}

		/// <summary>
		/// Runs only once: later calls do nothing until Assign resets Changed. Afterwards
		/// StateText, StateLabel and StateKey all reflect the changed state.
		/// </summary>
		public void MarkChanged()
		{
			if (!Changed)
			{
				Changed = true;
				RefreshDisplay();
			}
		}

		/// <summary>
		/// Detail is rebuilt before the notifications so that bound views read the new text.
		/// </summary>
		public void RefreshDisplay()
		{
			Detail = BuildDetail();
			this.PropertyChanged?.Invoke((object)this, new System.ComponentModel.PropertyChangedEventArgs(Strings.StringTable.GetString56()));
			this.PropertyChanged?.Invoke((object)this, new System.ComponentModel.PropertyChangedEventArgs(Strings.StringTable.GetString57()));
			this.PropertyChanged?.Invoke((object)this, new System.ComponentModel.PropertyChangedEventArgs(Strings.StringTable.GetString58()));
			this.PropertyChanged?.Invoke((object)this, new System.ComponentModel.PropertyChangedEventArgs(Strings.StringTable.GetString59()));
			this.PropertyChanged?.Invoke((object)this, new System.ComponentModel.PropertyChangedEventArgs(Strings.StringTable.GetString60()));
		}

		/// <summary>
		/// Joins the size text, a separator and the thickness, then the skew and section parts,
		/// either of which may be empty.
		/// </summary>
		private string BuildDetail()
		{
			return Candidate.SizeText + Strings.StringTable.GetString61() + FormatThickness(Candidate) + FormatSkew(Candidate) + FormatSection(Candidate);
		}

		private static string FormatSkew(OpeningData candidate)
		{
			// Skew is shown only at 5 degrees or more, and NaN fails the test and is hidden.
			// Math.Round rounds half to even, so 7.4 shows as 7 and 6.5 as 6.
			if (!(candidate.SkewDeg >= 5.0))
			{
				return string.Empty;
			}
			string text = Strings.StringTable.GetString62();
			double num = System.Math.Round(candidate.SkewDeg);
			return text + num.ToString() + Strings.StringTable.GetString63();
		}

		private static string FormatSection(OpeningData candidate)
		{
			// Without a target section the part is empty even when SectionFrom is set. Both values
			// are trimmed first, so whitespace counts as empty.
			string text = (candidate.SectionFrom ?? string.Empty).Trim();
			string text2 = (candidate.SectionTo ?? string.Empty).Trim();
			if (text2.Length == 0)
			{
				return string.Empty;
			}
			if (text.Length != 0)
			{
				return Strings.StringTable.GetString40() + text + Strings.StringTable.GetString41() + text2;
			}
			return Strings.StringTable.GetString39() + text2;
		}

		private static string FormatThickness(OpeningData candidate)
		{
			// Thickness is in Revit internal units (feet), so 0.5 converts to 152.4 mm and rounds
			// to 152.
			double num = System.Math.Round(Autodesk.Revit.DB.UnitUtils.ConvertFromInternalUnits(candidate.Thickness, Autodesk.Revit.DB.UnitTypeId.Millimeters));
			return num.ToString() + Strings.StringTable.GetString44();
		}

		public string StateText
		{
			get
			{
				// Gives five base states. A stale candidate is split by Approved, and a non-stale
				// one by HasTask and then Merged. Changed appends a suffix rather than replacing
				// the text.
				string text = (Candidate.Stale ? ((!Candidate.Approved) ? Strings.StringTable.GetString67() : Strings.StringTable.GetString68()) : (Candidate.HasTask ? (Candidate.Merged ? Strings.StringTable.GetString66() : Strings.StringTable.GetString65()) : Strings.StringTable.GetString64()));
				if (!Changed)
				{
					return text;
				}
				return text + Strings.StringTable.GetString69();
			}
		}

		public string StateLabel
		{
			get
			{
				// Unlike StateText, a changed row replaces all five state labels with a single
				// label.
				if (!Changed)
				{
					if (!Candidate.Stale)
					{
						if (!Candidate.HasTask)
						{
							return Strings.StringTable.GetString70();
						}
						if (!Candidate.Merged)
						{
							return Strings.StringTable.GetString71();
						}
						return Strings.StringTable.GetString72();
					}
					if (!Candidate.Approved)
					{
						return Strings.StringTable.GetString73();
					}
					return Strings.StringTable.GetString74();
				}
				return Strings.StringTable.GetString75();
			}
		}

		public string StateKey
		{
			get
			{
				// A changed row gets its own key, separate from the three buckets that GetStateKey
				// returns.
				if (!Changed)
				{
					return GetStateKey(Candidate);
				}
				return Strings.StringTable.GetString76();
			}
		}

		/// <summary>
		/// Only three buckets exist: not stale without a task, not stale with a task, and stale.
		/// Assign relies on this grouping.
		/// </summary>
		private static string GetStateKey(OpeningData candidate)
		{
			if (!candidate.Stale)
			{
				if (!candidate.HasTask)
				{
					return Strings.StringTable.GetString77();
				}
				return Strings.StringTable.GetString78();
			}
			return Strings.StringTable.GetString79();
		}

		public bool IsChecked
		{
			get
			{
				return _isChecked;
			}
			set
			{
				// PropertyChanged fires before Toggled, and both fire only on a real change.
				if (_isChecked != value)
				{
					_isChecked = value;
					this.PropertyChanged?.Invoke((object)this, new System.ComponentModel.PropertyChangedEventArgs(Strings.StringTable.GetString29()));
					Toggled?.Invoke();
				}
			}
		}

		public event System.Action Toggled;

		public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
	}
	public class GroupEntry : System.ComponentModel.INotifyPropertyChanged
	{
		private bool _included;

		/// <summary>
		/// Title and Count are fixed, so Label never changes and raises no notification.
		/// </summary>
		public GroupEntry(string key, string title, int count, bool included)
		{
			Key = key;
			Title = title;
			Count = count;
			_included = included;
		}

		public override string ToString()
		{
			return Label;
		}

		public string Key { get; }

		public string Title { get; }

		public int Count { get; }

		public string Label => Title + Strings.StringTable.GetString80() + Count;

		public bool IsIncluded
		{
			get
			{
				return _included;
			}
			set
			{
				if (_included != value)
				{
					_included = value;
					this.PropertyChanged?.Invoke((object)this, new System.ComponentModel.PropertyChangedEventArgs(Strings.StringTable.GetString81()));
				}
			}
		}

		public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
	}
	public class ParameterOption : System.ComponentModel.INotifyPropertyChanged
	{
		private string _alias;

		private bool _included;

		/// <summary>
		/// Note must be assigned before _included, because Available reads it. An option that has a
		/// note can never start included.
		/// </summary>
		public ParameterOption(string key, string title, string note, bool included, string aliasKey = null, string alias = null, string hint = null)
		{
			Hint = hint ?? string.Empty;
			Key = key;
			Title = title;
			Note = note ?? string.Empty;
			_included = included && Available;
			AliasKey = aliasKey ?? string.Empty;
			_alias = alias ?? string.Empty;
		}

		public string Hint { get; }

		public string AliasKey { get; }

		public string Alias
		{
			get
			{
				return _alias;
			}
			set
			{
				// Null is normalised to empty, so assigning null to an empty alias raises nothing.
				// PropertyChanged fires before AliasChanged.
				value = value ?? string.Empty;
				if (!(_alias == value))
				{
					_alias = value;
					this.PropertyChanged?.Invoke((object)this, new System.ComponentModel.PropertyChangedEventArgs(Strings.StringTable.GetString82()));
					AliasChanged?.Invoke((object)this, System.EventArgs.Empty);
				}
			}
		}

		public event System.EventHandler AliasChanged;

		public override string ToString()
		{
			return Label;
		}

		public string Key { get; }

		/// <summary>
		/// An empty key marks this option; Key is not normalised, unlike Note and Hint.
		/// </summary>
		public bool IsThis => Key.Length == 0;

		public string Title { get; }

		public string Note { get; }

		public string Label
		{
			get
			{
				if (Note.Length != 0)
				{
					return Title + Strings.StringTable.GetString40() + Note;
				}
				return Title;
			}
		}

		/// <summary>
		/// Any non-empty note makes the option unavailable for inclusion.
		/// </summary>
		public bool Available => Note.Length == 0;

		public string NoteSuffix
		{
			get
			{
				if (Note.Length != 0)
				{
					return Strings.StringTable.GetString40() + Note;
				}
				return string.Empty;
			}
		}

		public bool IsIncluded
		{
			get
			{
				return _included;
			}
			set
			{
				// An unavailable option is forced to false, so setting true on it raises no event
				// when it is already false.
				value = value && Available;
				if (_included != value)
				{
					_included = value;
					this.PropertyChanged?.Invoke((object)this, new System.ComponentModel.PropertyChangedEventArgs(Strings.StringTable.GetString81()));
				}
			}
		}

		public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
	}

	public class CubeSummary
	{
		public CubeSummary(CubeRecord record)
		{
			CubeId = record.CubeId;
			// The status and its separator are appended only when the status is non-empty.
			Title = record.Name + (string.IsNullOrEmpty(record.Status) ? string.Empty : (Strings.StringTable.GetString40() + record.Status));
			Text = record.Text;
			Locked = record.Locked;
			Groundless = record.Groundless;
		}

		public Autodesk.Revit.DB.ElementId CubeId { get; }

		public string Title { get; }

		public string Text { get; }

		public bool Locked { get; }

		public bool Groundless { get; }

		public override string ToString()
		{
			return Title + Strings.StringTable.GetString20() + Text;
		}
	}
	
	/// <summary>
	/// ToString returns Label, so a list shows the label while Value carries the underlying item.
	/// </summary>
	public sealed class LabeledValue<T>
	{
		public LabeledValue(T value, string label)
		{
			Value = value;
			Label = label;
		}

		public T Value { get; }

		public string Label { get; }

		public override string ToString()
		{
			return Label;
		}
	}


}

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using AlraDex.Core.Ribbon;
using AlraDex.Core.Views;
using Resources;

namespace Icons
{
	/// <summary>One candidate row: a catalog command.</summary>
	public class CommandRow
	{
		public CommandEntry Entry;

		public override string ToString()
		{
			return Title ?? string.Empty;
		}

		public string Title
		{
			get { return Entry.Title; }
		}

		/// <summary>The command's place as one line: its tab and panel, with a suffix when it is hidden.</summary>
		public string Place
		{
			get
			{
				var section = SectionInfo.Get(Entry.Section);
				var home = section != null ? section.Title : string.Empty;
				// With no section title, only the panel is shown.
				var onTab = string.IsNullOrEmpty(home) ? Entry.Panel : home + StringTable.GetString10() + Entry.Panel;
				return Entry.Hidden ? onTab + StringTable.GetString11() : onTab;
			}
		}

		/// <summary>What the command is, as the entry describes it.</summary>
		public string Hint
		{
			get { return Entry.Hint; }
		}
	}

	/// <summary>
	/// The filtered, observable source behind a catalog list: an AND over the typed words, each looked up in
	/// the entry's search text, and clearing the filter restores the whole set.
	/// </summary>
	public class SearchViewModel : INotifyPropertyChanged
	{
		private readonly List<CommandRow> _all;
		private CommandRow _selected;
		private string _query = string.Empty;

		public SearchViewModel(IEnumerable<CommandEntry> entries)
		{
			// A null sequence gives an empty catalog. Each row wraps one entry, in the given
			// order.
			_all = (entries ?? System.Linq.Enumerable.Empty<CommandEntry>()).Select(entry => new CommandRow { Entry = entry }).ToList();
			Catalog = _all.Select(entry => entry.Entry).ToList();
			Rows = new ObservableCollection<CommandRow>(_all);
			Selected = Rows.FirstOrDefault();
		}

		/// <summary>The commands every row came from.</summary>
		public IList<CommandEntry> Catalog { get; }

		public ObservableCollection<CommandRow> Rows { get; }

		public string Query
		{
			get { return _query; }
			set
			{
				// An unchanged query skips refiltering, so the selection is not reset.
				if (!SetField(ref _query, value)) return;
				Refilter();
			}
		}

		public CommandRow Selected
		{
			get { return _selected; }
			set
			{
				if (!SetField(ref _selected, value)) return;
				// Both of these are derived from _selected and are raised with it.
				RaisePropertyChanged(nameof(SelectedEntry));
				RaisePropertyChanged(nameof(PlaceCaption));
			}
		}

		/// <summary>The command behind the selected row.</summary>
		public CommandEntry SelectedEntry
		{
			get { return _selected?.Entry; }
		}

		/// <summary>The selected command's place: the tab and panel it sits on, and whether it is hidden;
		/// empty until there's a selection.</summary>
		public string PlaceCaption
		{
			get
			{
				var entry = _selected?.Entry;
				if (entry == null) return string.Empty;
				var section = SectionInfo.Get(entry.Section);
				var text = (section != null ? "the " + section.Title + " Tab," : string.Empty) + " its " + entry.Panel + " panel";
				return entry.Hidden ? text + ", off any tab" : text;
			}
		}

		public bool Empty
		{
			get { return Rows.Count == 0; }
		}

		public string Summary
		{
			get { return Rows.Count == _all.Count ? "All " + _all.Count : Rows.Count + " of " + _all.Count; }
		}

		private void Refilter()
		{
			// Lower-cases the query and splits it on spaces, commas and semicolons. For example,
			// "wall, door" gives the words wall and door, and both must occur in the entry's
			// Haystack. The Haystack must already be lower case for matching to ignore case.
			var words = (_query ?? string.Empty).ToLowerInvariant().Split(new[] { ' ', ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
			var matches = words.Length == 0 ? _all : _all.Where(entry => words.All(word => entry.Entry.Haystack.Contains(word))).ToList();

			// Rows are rebuilt in place so that bound lists keep the same collection. The
			// selection then moves to the first match, or to null when nothing matches.
			Rows.Clear();
			foreach (var entry in matches)
				Rows.Add(entry);

			Selected = Rows.FirstOrDefault();
			RaisePropertyChanged(nameof(Empty));
			RaisePropertyChanged(nameof(Summary));
		}

		/// <summary>Moves the selection by a signed number of rows, from the one already selected or from the top,
		/// and holds at the first and last rows.</summary>
		public void MoveSelection(int offset)
		{
			if (Rows.Count == 0) return;
			// With no selection, the start is -1, so an offset of 1 selects the first row. For
			// example, a selection at row 2 with an offset of -5 clamps to 0.
			var pos = Selected == null ? -1 : Rows.IndexOf(Selected);
			pos += offset;
			if (pos < 0) pos = 0;
			if (pos > Rows.Count - 1) pos = Rows.Count - 1;
			Selected = Rows[pos];
		}

		public event PropertyChangedEventHandler PropertyChanged;

		protected void RaisePropertyChanged([CallerMemberName] string name = null)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
		}

		protected bool SetField<TValue>(ref TValue field, TValue value, [CallerMemberName] string name = null)
		{
			// The default equality is used, which is reference equality for CommandRow.
			if (EqualityComparer<TValue>.Default.Equals(field, value)) return false;
			field = value;
			RaisePropertyChanged(name);
			return true;
		}
	}

	/// <summary>A command that runs a delegate, optionally guarded by a predicate on its parameter.</summary>
	public class DelegateCommand : RevitCommand
	{
		public DelegateCommand(Action<object> execute, Predicate<object> canExecute = null)
			: base(execute, canExecute) { }
	}
}

using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using AlraDex.Core.Themes;

namespace AlraDex.Apartments.Views;

/// <summary>Asks which sets to take from a workbook. The caller supplies the name list, in the order to show.</summary>
public partial class ImportSetsWindow : Window
{
	/// <summary>
	/// Set only by a successful OK, so it is never an empty list; otherwise it stays null.
	/// </summary>
	public List<string> Selected { get; private set; }

	private readonly List<SelectableSet> _items;

	private ImportSetsWindow(IList<string> names)
	{
		AlraDex.Core.Themes.ThemeManager.EnsureInitialized();
		InitializeComponent();
		// A failing icon load is swallowed and the window opens without one.
		try
		{
			Icon = (ImageSource)global::Apartments.Core.PlanIconFactory.CreatePlanIcon(32);
		}
		catch
		{
		}

		// Every set starts checked, because SelectableSet defaults to true; duplicate names give
		// duplicate rows and duplicate results.
		_items = names.Select(name => new SelectableSet { Name = name }).ToList();
		SetsList.ItemsSource = _items;
	}

	/// <summary>The names the user keeps; null when cancelled.</summary>
	public static List<string> Ask(Window owner, IList<string> names)
	{
		var window = new ImportSetsWindow(names) { Owner = owner };

		return window.ShowDialog() != true ? null : window.Selected;
	}

	private void All_Click(object sender, RoutedEventArgs e)
	{
		foreach (var item in _items)
		{
			item.IsChecked = true;
		}
	}

	private void None_Click(object sender, RoutedEventArgs e)
	{
		foreach (var item in _items)
		{
			item.IsChecked = false;
		}
	}

	private void Ok_Click(object sender, RoutedEventArgs e)
	{
		var selected = _items.Where(item => item.IsChecked).Select(item => item.Name).ToList();
		// An empty pick is refused with a message and the dialog stays open.
		if (selected.Count == 0)
		{
			AlraDex.Core.Views.TelretiaDialog.Message(this, LocalizedText.Messages.x(), Title);
			return;
		}

		Selected = selected;
		base.DialogResult = true;
	}

	protected override void OnSourceInitialized(System.EventArgs e)
	{
		base.OnSourceInitialized(e);
		// Runs after base, once the window has its native handle.
		AlraDex.Core.Themes.ThemeManager.TitleBar(this);
	}

	/// <summary>One pickable set. Plain object, not a struct, so the checkbox can flip it in place.</summary>
	public class SelectableSet : System.ComponentModel.INotifyPropertyChanged
	{
		private bool _checked = true;

		public string Name { get; set; }

		public bool IsChecked
		{
			get => _checked;
			set
			{
				_checked = value;
				// Raised on every set, even when the value did not change.
				PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(LocalizedText.Messages.Fd()));
			}
		}

		public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
	}
}

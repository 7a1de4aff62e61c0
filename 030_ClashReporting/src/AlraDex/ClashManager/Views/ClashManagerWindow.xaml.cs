using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.UI;
using AlraDex.Core.Themes;
using AlraDex.Core.Views;
using ClashReporting;
using Strings;

namespace AlraDex.ClashManager.Views
{
	/// <summary>
	/// The modeless clash manager window. Owns its <see cref="ClashManagerViewModel"/> view model.
	/// </summary>
	public partial class ClashManagerWindow : Window
	{
		private readonly ClashManagerViewModel _vm;
		private bool _selecting;

		/// <summary>
		/// Opens the window for the <paramref name="uidoc"/> document; the view model is shut down when the window closes.
		/// </summary>
		public ClashManagerWindow(UIDocument uidoc)
		{
			AlraDex.Core.Themes.ThemeManager.EnsureInitialized();
			InitializeComponent();

			_vm          = new ClashManagerViewModel(uidoc);
			DataContext = _vm;
			_vm.OwnerWindow = this;

			Closing += (_, e) =>
			{
				// Cancelling here keeps the window open; the view model decides, and is told
				// whether the document is closing with it.
				if (!_vm.ConfirmClose(TelretiaWindow.ClosedWithDocument(this))) e.Cancel = true;
			};
			Closed  += (_, _) => _vm.Shutdown();

			_vm.SelectionRequested += rows =>
			{
				if (rows == null) return;
				// Filling the list raises SelectionChanged once per row; the flag mutes those so
				// the view model gets the whole set once, below.
				_selecting = true;
				try
				{
					ClashList.SelectedItems.Clear();
					foreach (IssueItem row in rows) ClashList.SelectedItems.Add(row);
				}
				finally { _selecting = false; }
				PushSelection();
				if (rows.Count > 0) ClashList.ScrollIntoView(rows[0]);
			};

			// With a single group level every header uses the one-line style; otherwise each depth has its own style.
			var single = (GroupStyle)FindResource(StringTable.GetString7());
			// Header depth is clamped to the last defined style, so levels deeper than the style
			// list reuse the deepest one.
			ClashList.GroupStyleSelector = (_, level) =>
				_vm.GroupLevels == 1 ? single : ClashList.GroupStyle[Math.Min(level, ClashList.GroupStyle.Count - 1)];

			// A missing icon must not stop the window from opening, so any rendering failure is
			// ignored.
			try { Icon = IconRenderer.RenderIcon(32); } catch { }
		}

		/// <summary>The key of the one-line group style in the XAML: the table's string that the constructor looks it up by.</summary>
		public static string OneLineGroupKey => StringTable.GetString7();

		private void ClashList_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			if (_selecting) return;
			PushSelection();
		}

		private void PushSelection()
			=> _vm.SetSelection(ClashList.SelectedItems.OfType<IssueItem>().ToList());

		protected override void OnSourceInitialized(EventArgs e)
		{
			base.OnSourceInitialized(e);
			ThemeManager.TitleBar(this);
		}
	}
}

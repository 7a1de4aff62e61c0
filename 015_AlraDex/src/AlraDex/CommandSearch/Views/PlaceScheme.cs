/*
 * Draws a small ribbon sketch of where one command sits: a tab for each section that has catalog
 * entries, then the panels and buttons of one section, with the selected command marked. Draw
 * keeps its layout between calls. Prepare runs when a different catalog instance arrives, and
 * LayOut runs when the section to show changes. Icons and button order come from static lookups
 * built from RibbonVisibility.Entries, and callers may replace them through IconOf, OrderOf and
 * HiddenOf.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using AlraDex.Core.Ribbon;
using AlraDex.Core.Views;

namespace AlraDex.CommandSearch.Views
{
	/// <summary>
	/// One command's place on the ribbon: every tab, every panel on the command's tab, the command itself marked.
	/// </summary>
	public sealed class PlaceScheme : SchemeElement
	{
		/// <summary>What to draw, as the dialog's catalog entries.</summary>
		public static readonly DependencyProperty CatalogProperty = Register(nameof(Catalog), (IList<CommandEntry>)null, typeof(PlaceScheme));

		public IList<CommandEntry> Catalog
		{
			get { return (IList<CommandEntry>)GetValue(CatalogProperty); }
			set { SetValue(CatalogProperty, value); }
		}

		/// <summary>The command to mark. Nothing is marked when null.</summary>
		public static readonly DependencyProperty SelectedProperty = Register(nameof(Selected), (CommandEntry)null, typeof(PlaceScheme));

		public CommandEntry Selected
		{
			get { return (CommandEntry)GetValue(SelectedProperty); }
			set { SetValue(SelectedProperty, value); }
		}

		/// <summary>Whether a command is drawn as hidden; by default the entry's own flag.</summary>
		public Func<CommandEntry, bool> HiddenOf { get; set; } = entry => entry.Hidden;

		/// <summary>The images on a command's ribbon button, matched by button name; null when none is known.</summary>
		public Func<string, RibbonIconSet> IconOf { get; set; } = RibbonIcon;

		/// <summary>A command's position on the ribbon, matched by button name.
		/// Null for a name the ribbon doesn't know.</summary>
		public Func<string, int?> OrderOf { get; set; } = RibbonOrder;

		public sealed class RibbonIconSet
		{
			public ImageSource Small;
			public ImageSource Large;
		}

		public PlaceScheme()
		{
			Width = 240;
			Height = 160;
			RenderOptions.SetBitmapScalingMode(this, BitmapScalingMode.HighQuality);
		}

		private List<SectionInfo> _sections = new List<SectionInfo>();
		private IList<CommandEntry> _laidFor;
		private RibbonSection? _laidSection;
		private IList<Rect> _tabs = new List<Rect>();
		private List<List<CommandEntry>> _panels = new List<List<CommandEntry>>();
		private SchemeRibbon.Layout _layout = new SchemeRibbon.Layout();

		// built from the ribbon entries on first use, and built again while it is still empty.
		private static Dictionary<string, RibbonIconSet> _ribbonIcons;

		private static RibbonIconSet RibbonIcon(string name)
		{
			// The map is rebuilt whenever it is empty, so an empty Entries list on the first call
			// is retried later. Where several entries share a name, the first one keeps the slot.
			if (_ribbonIcons == null || _ribbonIcons.Count == 0)
			{
				_ribbonIcons = new Dictionary<string, RibbonIconSet>(StringComparer.Ordinal);
				foreach (var ribbonEntry in RibbonVisibility.Entries)
				{
					if (!string.IsNullOrEmpty(ribbonEntry.Name) && !_ribbonIcons.ContainsKey(ribbonEntry.Name))
						_ribbonIcons[ribbonEntry.Name] = new RibbonIconSet
						{
							Small = ribbonEntry.Image,
							Large = ribbonEntry.LargeImage,
						};
				}
			}

			RibbonIconSet image;
			return _ribbonIcons.TryGetValue(name, out image) ? image : null;
		}

		private static Dictionary<string, int> _ribbonOrder;

		private static int? RibbonOrder(string name)
		{
			// Entries without a name get null, and LayOut sorts a null position after every known
			// one.
			if (string.IsNullOrEmpty(name)) return null;
			if (_ribbonOrder == null || _ribbonOrder.Count == 0)
			{
				_ribbonOrder = new Dictionary<string, int>(StringComparer.Ordinal);
				var entries = RibbonVisibility.Entries;
				// The position is the entry's index in Entries, so a repeated name keeps its
				// earliest index.
				for (var pos = 0; pos < entries.Count; pos++)
					if (!string.IsNullOrEmpty(entries[pos].Name) && !_ribbonOrder.ContainsKey(entries[pos].Name))
						_ribbonOrder[entries[pos].Name] = pos;
			}

			int pos2;
			return _ribbonOrder.TryGetValue(name, out pos2) ? pos2 : (int?)null;
		}

		protected override void Draw(DrawingContext dc, SchemeInk ink)
		{
			var catalog = Catalog;
			if (catalog == null || catalog.Count == 0) return;
			// This is a reference comparison, so a catalog that is changed in place is not
			// prepared again.
			if (!ReferenceEquals(catalog, _laidFor)) Prepare(catalog);

			var selected = Selected;
			// The section comes from the selected entry. With no selection it falls back to the
			// section last laid out, and then to the first tab's section.
			var section = selected != null ? (RibbonSection?)selected.Section : (_laidSection ?? _sections.FirstOrDefault()?.Section);
			if (section.HasValue && section != _laidSection) LayOut(catalog, section.Value);

			// When the selected command is hidden, its tab, panel and button are drawn in the dim
			// role, and the panel outline is dashed.
			var hidden = selected != null && HiddenOf(selected);
			var role = hidden ? SchemeRole.Dim : SchemeRole.Strong;

			SchemeRibbon.DrawBody(dc, ink);
			// _tabs and _sections have the same count because Prepare builds both from the same
			// list.
			for (var pos = 0; pos < _tabs.Count; pos++)
			{
				var info = _sections[pos];
				SchemeRibbon.DrawTab(dc, ink, _tabs[pos], info.Title, false, selected != null && info.Section == selected.Section ? (SchemeRole?)role : null, hidden);
			}
			for (var pos = 0; pos < _panels.Count; pos++)
			{
				var members = _panels[pos];
				var panelInk = selected != null && members.Contains(selected)
					? (hidden ? ink.Pen(role, 1.5, SchemeDraw.GhostDash) : ink.Pen(role, 1.5))
					: ink.Pen(SchemeRole.Frame, 1);
				// Panel pos in _layout matches _panels[pos], because LayOut built the layout from
				// these panels' counts in this order.
				SchemeRibbon.DrawPanel(dc, panelInk, _layout.Panels[pos]);

				for (var button = 0; button < members.Count; button++)
				{
					var entry = members[button];
					// A button that isn't selected shows only whether it is hidden. The selected
					// button shows Reveal when hidden and Revealed otherwise.
					var state = !ReferenceEquals(entry, selected) ? (HiddenOf(entry) ? SchemeMark.Hidden : SchemeMark.None)
						: hidden ? SchemeMark.Reveal : SchemeMark.Revealed;
					RibbonIconSet icon = string.IsNullOrEmpty(entry.ButtonName) ? null : IconOf(entry.ButtonName);
					SchemeRibbon.DrawButton(dc, ink, _layout.Buttons[pos][button], state, icon != null ? icon.Small : null, icon != null ? icon.Large : null);
				}
			}
		}

		private void Prepare(IList<CommandEntry> catalog)
		{
			_laidFor = catalog;
			// Clearing the laid section makes the next Draw lay out panels for the new catalog.
			_laidSection = null;
			// Keeps the order of SectionInfo.All and drops each section that has no catalog entry.
			_sections = SectionInfo.All.Where(info => catalog.Any(entry => entry.Section == info.Section)).ToList();
			_tabs = SchemeRibbon.Tabs(_sections.Count);
		}

		private void LayOut(IList<CommandEntry> catalog, RibbonSection section)
		{
			_laidSection = section;
			// A null panel name joins the empty-named group. For example, panel A at positions 7
			// and 3 and panel B at position 5 give A first (its minimum is 3), with its buttons
			// ordered 3 then 7, and then B.
			_panels = catalog
				.Where(entry => entry.Section == section)
				.GroupBy(entry => entry.Panel ?? string.Empty)
				.Select(group => group.OrderBy(entry => OrderOf(entry.ButtonName) ?? int.MaxValue).ToList())
				.OrderBy(members => members.Min(entry => OrderOf(entry.ButtonName) ?? int.MaxValue))
				.ToList();
			_layout = SchemeRibbon.Panels(_panels.Select(members => members.Count).ToList());
		}
	}
}

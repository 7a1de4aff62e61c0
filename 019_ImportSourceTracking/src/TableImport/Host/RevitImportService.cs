/*
 * Connects the table-import view model to the open Revit document and to Windows dialogs. It turns
 * the import records stored on views into table entries, probes source files and reports view ids
 * as numbers, returning 0 when they are unavailable. ProjectWidthMm must run before SheetHeightMm
 * is read, because it refreshes the title-block ids and derives the sheet height from title blocks
 * of matching width. Many Revit calls are wrapped so that failures become null, 0 or false instead
 * of exceptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using App.Strings;
using ImportSourceTracking;
using AlraDex.Core.Elements;
using AlraDex.Core.Watch;
using AlraDex.TableImport.Services;
using AlraDex.TableImport.ViewModels;
using ViewEntry = AlraDex.TableImport.ViewModels.TableEntry;
using ViewLinkLookup = Sheets.ImportRecordStore;
using ImportOperation = AlraDex.Core.Watch.RevitChange;
using ImportReport = AlraDex.TableImport.ViewModels.ImportOutcome;
using UnitConverter = AlraDex.TableImport.Services.XlsxUnits;
using AlraDex.TableImport.Commands;
using AlraDex.TableImport.Models;

namespace TableImport.Host {
	public sealed partial class RevitImportService : ITableHost, ISheetMetrics {
		private readonly System.Windows.Window            _window;
		private readonly Autodesk.Revit.UI.UIDocument     _uidoc;
		private readonly Autodesk.Revit.DB.Document       _doc;
		/// <summary>
		/// Set only by ProjectWidthMm; 0 means the width is not locked or no title block matched.
		/// </summary>
		private double _sheetHeightMm;
		/// <summary>
		/// Starts empty and is replaced on each ProjectWidthMm call.
		/// </summary>
		private List<ElementId> _titleBlockIds = new();
		public RevitImportService(System.Windows.Window window, Autodesk.Revit.UI.UIDocument uidoc) {
			_window = window; _uidoc = uidoc; _doc = uidoc?.Document;
		}
		/// <summary>
		/// Returns an empty list when there is no document. An entry with a null view or record, or
		/// one on a template view, is skipped.
		/// </summary>
		public List<ViewEntry> ReadTables() {
			var list = new List<ViewEntry>();
			if (_doc == null) return list;
			foreach (var kv in ViewLinkLookup.LoadAllRecords(_doc)) {
				var binding = ToBinding(kv.Key, kv.Value);
				if (binding != null) list.Add(binding);
			}
			return list;
		}
		public bool HasLegend() {
			if (_doc == null) return false;
			// Any non-template legend view counts; a collector failure is reported as no legend.
			try { return new FilteredElementCollector(_doc).OfClass(typeof(Autodesk.Revit.DB.View)).Cast<Autodesk.Revit.DB.View>()
					.Any( v => v.ViewType == ViewType.Legend && !v.IsTemplate ); }
			catch { return false; }
		}
		/// <summary>
		/// The sheet height is looked up for the width plus 40 mm, and only when the width is
		/// locked; otherwise it is reset to 0. Example: a locked width of 380 mm searches for title
		/// blocks 419 to 421 mm wide.
		/// </summary>
		public double ProjectWidthMm(out bool locked) {
			locked = false;
			if (_doc == null) return 0;
			_titleBlockIds = TableImportCommand.TitleBlockIds(_doc);
			var width = TableImportCommand.ResolveTargetWidthMm(_doc, out locked);
			_sheetHeightMm = locked ? SnapSheetHeight( width + 40 ) : 0;
			return width;
		}
		public double SheetHeightMm => _sheetHeightMm;
		/// <summary>
		/// Instances are searched first, and types only if no instance matched; a pass that throws
		/// is skipped. Among title blocks within 1 mm of the width, the most common height wins and
		/// ties go to the larger height: heights 297, 297 and 420 give 297, while 297 and 420 once
		/// each give 420. Returns 0 if neither pass matches.
		/// </summary>
		private double SnapSheetHeight(double widthMm) {
			foreach (bool useTypes in new[] { false, true }) {
				var counts = new Dictionary<int, int>();
				try {
					var titleBlocks = new FilteredElementCollector(_doc).OfCategory(BuiltInCategory.OST_TitleBlocks);
					foreach (var el in useTypes ? titleBlocks.WhereElementIsElementType() : titleBlocks.WhereElementIsNotElementType()) {
						int w = ParamMm(el, BuiltInParameter.SHEET_WIDTH), h = ParamMm(el, BuiltInParameter.SHEET_HEIGHT);
						if (h <= 0 || Math.Abs(w - widthMm) > 1) continue;       // только листы той же ширины
						counts[h] = counts.TryGetValue(h, out var c) ? c + 1 : 1;
					}
				} catch { continue; }
				if (counts.Count > 0)
					return counts.OrderByDescending( kv => kv.Value ).ThenByDescending(kv => kv.Key).First().Key;   // самый частый формат
			}
			return 0;
		}
		/// <summary>
		/// Gives the parameter in whole millimetres, or 0 when it is absent, not a double, not
		/// positive, or reading it throws.
		/// </summary>
		private static int ParamMm(Element el, BuiltInParameter bip) {
			try {
				var p = el.get_Parameter(bip);
				if (p == null || p.StorageType != StorageType.Double) return 0;
				double ft = p.AsDouble();
				return ft > 0 ? (int)Math.Round(UnitConverter.FeetToMm(ft)) : 0;
			} catch { return 0; }
		}

		/// <summary>
		/// 0 when there is no active view or reading its id fails.
		/// </summary>
		public long ActiveView() { try { return _uidoc?.ActiveView == null ? 0 : _uidoc.ActiveView.Id.Number(); } catch { return 0; } }
		public long ActiveViewOf( ImportOperation op) { try { return op?.ActiveView == null ? 0 : op.ActiveView.Id.Number(); } catch { return 0; } }
		/// <summary>
		/// Uses the record stored on the view itself. A non-view or invalid element, a template, or
		/// any exception gives null.
		/// </summary>
		private ViewEntry ToBinding(ElementId id) {
			try {
				var view = _doc?.GetElement( id ) as Autodesk.Revit.DB.View;
				return view == null || !view.IsValidObject || view.IsTemplate ? null : ToBinding(view, ViewLinkLookup.LoadRecord(view));
			} catch { return null; }
		}

		private static ViewEntry ToBinding(Autodesk.Revit.DB.View view, ImportRecord marker) {
			if (view == null || marker == null) return null;
			try {
				if (view.IsTemplate) return null;
				return new ViewEntry(view.Id.Number(),
					view.Name, KindOf( view ), marker );
			}
			catch { return null; }
		}
		/// <summary>
		/// Any ViewSchedule is Schedule, legend views are Legend, and every other view type is
		/// Drafting.
		/// </summary>
		private static ImportViewKind KindOf(Autodesk.Revit.DB.View view) {
			if (view is ViewSchedule) return ImportViewKind.Schedule;
			return view.ViewType == ViewType.Legend ? ImportViewKind.Legend : ImportViewKind.Drafting;
		}
		/// <summary>
		/// Only positive keys are looked up, so 0 and the draft key -1 give null, as do invalid
		/// objects.
		/// </summary>
		private Autodesk.Revit.DB.View ResolveView(long key) {
			try {
				var view = key > 0 ? _doc?.GetElement( new ElementId(key) ) as Autodesk.Revit.DB.View : null;
				return view != null && view.IsValidObject ? view : null;
			} catch { return null; }
		}
		/// <summary>
		/// Stores the error on the report and returns the same report, so a caller can stop with a
		/// single return.
		/// </summary>
		private static ImportReport Halt(ImportReport result, string error) { result.Error = error; return result; }

		/// <summary>
		/// The normalized name is the key of the file stamp read from the path.
		/// </summary>
		public string NormalizeName(string path) {
			return FileStamp.Read(path).Key;
		}

		/// <summary>
		/// A null record counts as a missing source.
		/// </summary>
		public ValidationStatus Probe(ImportRecord link) {
			return link != null ? link.CheckSource() : ValidationStatus.Missing;
		}

		// ---------- диалоги и обратная связь ----------

		public string PickBook(string title, string currentPath) {
			// The dialog opens in the folder of the current file when that folder still exists;
			// path errors are ignored and the default folder is kept. Returns null when the user
			// cancels.
			using var dialog = new System.Windows.Forms.OpenFileDialog { Filter = StringTable.LoadString480() };
			if (!string.IsNullOrEmpty( title )) dialog.Title = title;
			try {
				string dir = string.IsNullOrEmpty(currentPath) ? null : System.IO.Path.GetDirectoryName(currentPath);
				if (!string.IsNullOrEmpty(dir) && System.IO.Directory.Exists(dir)) dialog.InitialDirectory = dir;
			} catch { }
			return dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK ? dialog.FileName : null;
		}
		public bool Confirm(string text) => global::AlraDex.Core.Views.TelretiaDialog.Confirm(_window, text, StringTable.LoadString0() );
		public void Message(string text) => global::AlraDex.Core.Views.TelretiaDialog.Message(_window, text, StringTable.LoadString0() );
		/// <summary>
		/// Returns null on success, otherwise an error text. When the file does not exist, the text
		/// is a message plus the path; when starting fails, it is a message plus the exception
		/// text. Only existing files reach the shell.
		/// </summary>
		public string OpenExternal(string url) {
			if (string.IsNullOrEmpty(url) || !System.IO.File.Exists(url)) return StringTable.LoadString481() + url;
			try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true }); return null; }
			catch (Exception ex) { return StringTable.LoadString482() + ex.Message; }
		}
	}
}

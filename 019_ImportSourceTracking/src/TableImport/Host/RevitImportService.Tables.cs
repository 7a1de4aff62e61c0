using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using AlraDex.Core;
using AlraDex.Core.Elements;
using AlraDex.Core.Queue;
using AlraDex.Core.Watch;
using AlraDex.Core.Xlsx;
using AlraDex.TableImport.Models;
using AlraDex.TableImport.Services;
using AlraDex.TableImport.ViewModels;
using TableLinkStore = Sheets.ImportRecordStore;

namespace TableImport.Host {
	/// <summary>The Revit side of the table import: the edits in Revit's turn, the workbooks, the model's changes.</summary>
	public sealed partial class RevitImportService {
		public void Post(string what, WorkGate gate, Action action) {
			AlraDex.Core.RevitQueue.Post(_window, gate, app => action(), what);
		}

		public ImportOutcome Build(ImportSettings settings, long existingKey) {
			var outcome = new ImportOutcome();
			View existing = null;
			if (existingKey > 0 && (existing = ResolveView(existingKey)) == null) return Halt(outcome, "Вид для вставки не найден в модели.");
			TableBuildResult built;
			string error = TableRefresh.Import(_doc, settings, existing, out built);
			if (error != null) return Halt(outcome, error);
			outcome.Key = built.View.Id.Number();
			outcome.ViewName = built.View.Name;
			outcome.Schedule = built.View is ViewSchedule;
			outcome.Rows = built.Rows;
			outcome.Columns = built.Columns;
			outcome.WidthMm = built.TotalWidthMm;
			outcome.HeightMm = built.TotalHeightMm;
			outcome.MergesMade = built.MergesMade;
			outcome.MergesTotal = built.MergesTotal;
			if (!string.IsNullOrEmpty(built.Warning)) outcome.Notes.Add(built.Warning);
			return outcome;
		}

		public string Refresh(long key, out string warning) {
			warning = null;
			View view = ResolveView(key);
			if (view == null) return "вид не найден в модели";
			ImportSourceTracking.ImportRecord link = TableLinkStore.LoadRecord(view);
			return link == null ? "у вида нет связи с книгой" : TableRefresh.Refresh(_doc, view, link, out warning);
		}

		public string Unlink(long key) {
			return Edit(key, "AlraDex: снятие связи таблицы", "Revit не дал снять связь.", view => TableLinkStore.DeleteRecord(view) ? null : "Не удалось снять связь с видом «" + view.Name + "».");
		}

		public string DeleteView(long key) {
			return Edit(key, "AlraDex: удаление вида с таблицей", "Revit не дал удалить вид.", view => { _doc.Delete(view.Id); return null; });
		}

		public string OpenView(long key) {
			View view = ResolveView(key);
			if (view == null) return "Вид не найден в модели.";
			try { _uidoc.ActiveView = view; return null; }
			catch (Exception ex) { return "Не удалось открыть вид: " + RevitErrors.Explain(ex); }
		}

		public XlsxWorkbookInfo ReadBook(string path, out string error) {
			return XlsxWorkbookReader.ReadInfo(path, out error);
		}

		public XlsxSheet ReadSheet(string path, string sheetName, out string error) {
			return XlsxWorkbookReader.ReadSheet(path, sheetName, out error);
		}

		/// <summary>
		/// What the change did to the tables: views added or changed are read again, deleted ones leave;
		/// legends and title blocks are read again when the change touches them.
		/// </summary>
		public TableModelChange Read(ModelChange change, ICollection<long> keys) {
			var result = new TableModelChange { Whole = change.Whole };
			if (change.Whole) result.Fresh = ReadTables();
			else {
				foreach (ElementId id in change.Added.Concat(change.Modified)) {
					if (!(_doc.GetElement(id) is View)) continue;
					result.Scope.Add(id.Number());
					TableEntry entry = ToBinding(id);
					if (entry != null) result.Fresh.Add(entry);
				}
				foreach (ElementId id in change.Deleted) {
					result.Scope.Add(id.Number());
					result.Deleted.Add(id.Number());
				}
			}
			if (change.Whole || change.Touches<View>() || change.HasDeleted) {
				result.LegendsChanged = true;
				result.HasLegend = HasLegend();
			}
			if (change.Whole || change.Touches(BuiltInCategory.OST_TitleBlocks)) {
				bool found;
				result.WidthChanged = true;
				result.ProjectWidthMm = ProjectWidthMm(out found);
				result.TitleBlocksFound = found;
			}
			return result;
		}

		private string Edit(long key, string name, string refused, Func<View, string> edit) {
			View view = ResolveView(key);
			if (view == null) return "Вид не найден в модели.";
			try {
				using (Transaction tx = ApiContext.Begin(_doc, name)) {
					string error = edit(view);
					if (error != null) return error;
					string failure;
					return ApiContext.Commit(tx, out failure) ? null : ApiContext.RolledBack(refused, failure);
				}
			}
			catch (Exception ex) { return RevitErrors.Explain(ex); }
		}
	}
}

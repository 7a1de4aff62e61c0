/*
 * Prepares Revit schedules and their table sections for an imported table. The two filter routines
 * find the instance-comments parameter and add an Equal filter on it against a StringTable value,
 * so the schedule lists only elements carrying that mark. The table-section helpers trim or grow
 * rows and columns and spread a reference width evenly across columns. Every helper here edits the
 * document, which Revit allows only inside an open transaction.
 */
using System;
using Autodesk.Revit.DB;
using App.Strings;

namespace ImportSourceTracking {
	/// <summary>Спецификации: колонка-маркер и фильтр «только свой вставленный вид».</summary>
	public static class ScheduleTableHelper {
		/// <summary>
		/// Searches schedulable fields rather than existing fields, so success always adds a new
		/// column and returns at once. If the parameter is not schedulable or adding fails, the
		/// schedule is deleted and an InvalidOperationException is thrown. Its inner exception is
		/// the caught error, or null when the field was not found.
		/// </summary>
		private static void ApplyFilter(Document doc, ViewSchedule schedule) {
			var def = schedule.Definition;
			var markId = new ElementId(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
			SchedulableField mark = null;
			foreach (var sf in def.GetSchedulableFields()) if (sf.ParameterId == markId) { mark = sf; break; }
			Exception error = null;
			if (mark != null) {
				try {
					var col = def.AddField(mark);
					def.AddFilter(new ScheduleFilter(col.FieldId, ScheduleFilterType.Equal, StringTable.LoadString310()));
					return;
				}
				catch (Exception ex) { error = ex; }
			}
			// Deletion errors are swallowed, so the caller sees the exception thrown below.
			try { doc.Delete(schedule.Id); } catch { }   // без фильтра спецификация не нужна
			throw new InvalidOperationException(StringTable.LoadString311(), error);
		}

		/// <summary>Добавить фильтр на поле-маркер; если такого поля в спецификации нет — сначала добавить его.</summary>
		private static bool InstallFilter(ViewSchedule view) {
			// Returns true when it adds a filter, and false when an identical Equal filter on the
			// marker field already exists. Existing fields are checked first, so a marker column
			// already present is reused rather than added again. Any failure while adding,
			// including the parameter not being schedulable, is rethrown wrapped in
			// InvalidOperationException.
			var def = view.Definition;
			var markId = new ElementId(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
			ScheduleFieldId markField = null;
			for (int i = 0; i < def.GetFieldCount(); i++) {
				var f = def.GetField(i);
				if (f != null && f.ParameterId == markId) { markField = f.FieldId; break; }
			}
			// фильтр уже на месте — ничего не добавляем (повторный импорт не плодит дубли фильтров)
			if (markField != null) {
				for (int i = 0; i < def.GetFilterCount(); i++) {
					var f = def.GetFilter(i);
					// Field ids are compared by integer value, and the filter must hold a string
					// equal to the same StringTable text; a filter of another type or value on the
					// same field does not count.
					if (f != null && f.FieldId.IntegerValue == markField.IntegerValue
						&& f.FilterType == ScheduleFilterType.Equal && f.IsStringValue && f.GetStringValue() == StringTable.LoadString310()) return false;
				}
			}
			try {
				if (markField == null) {
					SchedulableField markSchedulable = null;
					foreach (var sf in def.GetSchedulableFields()) if (sf.ParameterId == markId) { markSchedulable = sf; break; }
					if (markSchedulable == null) throw new InvalidOperationException(StringTable.LoadString312());
					markField = def.AddField(markSchedulable).FieldId;
				}
				def.AddFilter(new ScheduleFilter(markField, ScheduleFilterType.Equal, StringTable.LoadString310()));
				return true;
			} catch (Exception ex) { throw new InvalidOperationException(StringTable.LoadString313(), ex); }
		}

		/// <summary>
		/// Removes trailing columns, then rows, until one of each remains. Each loop is capped at
		/// the count plus ten passes. A failed column removal ends only the column loop, while a
		/// failed row removal ends the method.
		/// </summary>
		private static void ResizeData(TableSectionData data) {
			int guard = data.NumberOfColumns + 10; while (data.NumberOfColumns > 1 && guard-- > 0) { try { data.RemoveColumn(data.NumberOfColumns - 1); } catch { break; } }
			guard     = data.NumberOfRows    + 10; while (data.NumberOfRows    > 1 && guard-- > 0) { try { data.RemoveRow(data.NumberOfRows - 1);    } catch { return; } }
		}
		/// <summary>
		/// Appends columns and rows at the end until the requested size is reached, with at most
		/// 500 column and 5000 row insertions. A section already at or above the target is left as
		/// is, and an exception ends the loop the same way as in ResizeData.
		/// </summary>
		private static void GrowTo(TableSectionData data, int rows, int columns) {
			int guard = 0; while (data.NumberOfColumns < columns && guard++ < 500) { try { data.InsertColumn(data.NumberOfColumns); } catch { break; } }
			guard     = 0; while (data.NumberOfRows    < rows    && guard++ < 5000) { try { data.InsertRow(data.NumberOfRows);    } catch { return; } }
		}
		/// <summary>Разделить суммарную ширину колонок образца поровну между колонками вставленной таблицы.</summary>
		private static string FitColumnsExact(TableSectionData data, TableSectionData layout, int columns) {
			// Returns null on success or a StringTable message on failure. The widths of the first
			// columns of layout are summed in millimetres, converted back and split equally:
			// layout widths of 20, 30 and 50 mm with four columns here give 25 mm each. A section
			// with no columns returns its own message before any width is set.
			try {
				double referenceMm = 0;
				for (int c = 0; c < columns; c++) referenceMm += UnitConverter.InternalToMm(layout.GetColumnWidth(c));
				double target    = UnitConverter.MmToInternal(referenceMm);
				int    ours      = data.NumberOfColumns;
				if (ours <= 0) return StringTable.LoadString326();
				double each     = target / ours;
				for (int c = 0; c < ours; c++) data.SetColumnWidth( c, each );
				return null;
			} catch { return StringTable.LoadString327(); }
		}
	}
}

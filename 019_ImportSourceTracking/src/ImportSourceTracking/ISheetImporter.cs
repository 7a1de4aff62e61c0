/*
 * Declares the operations that a sheet importer offers. It lists, checks, removes and imports
 * sheets by name, and imports or loads views by numeric id. It looks up view names, sheet titles
 * and cell text by id, and resolves a SheetKey to an id. It also validates an ImportRecord and
 * returns a ValidationStatus.
 */
using System;
using System.Collections.Generic;
using TableImport.Host;
namespace ImportSourceTracking
{
	public interface ISheetImporter
	{
		/// <summary>
		/// Returns nothing; completion is reported through the onCompleted callback.
		/// </summary>
		void ImportSheet(string sheetName, TableImport.Host.R status, Action onCompleted);

		List<ViewEntry> ListSheets();

		bool IsReady();

		double ReadHeightFactor(out bool isValid);

		long GetRowCount();

		long ResolveId(SheetKey key);

		ImportReport ImportView(AlraDex.TableImport.Models.ImportSettings settings, long viewId);

		List<ViewImportResult> LoadViews(IList<long> viewIds);

		string GetViewName(long viewId);

		string GetSheetTitle(long viewId);

		string GetCellText(long id);

		string NormalizeName(string name);

		ValidationStatus ValidateSettings(ImportRecord record);

		string CombinePath(string folder, string fileName);

		bool HasSheet(string name);

		void RemoveSheet(string name);

		string GetAlias(string name);
	}
}

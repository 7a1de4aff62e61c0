using System;
using System.Collections.Generic;
using AlraDex.Core.Queue;
using AlraDex.Core.Watch;
using AlraDex.Core.Xlsx;
using AlraDex.TableImport.Models;
using TableLink = ImportSourceTracking.ImportRecord;
using TableLinkStatus = ImportSourceTracking.ValidationStatus;

namespace AlraDex.TableImport.ViewModels
{
    /// <summary>
    /// Everything the import window asks of Revit, of files and of the user. Keys are view ids; the
    /// string results are null on success and the text to show otherwise.
    /// </summary>
    public interface ITableHost
    {
        void Post(string what, WorkGate gate, Action action);
        ImportOutcome Build(ImportSettings settings, long existingKey);
        /// <summary>Null when refreshed, else why not; <paramref name="warning"/> is a note on success.</summary>
        string Refresh(long key, out string warning);
        string Unlink(long key);
        string DeleteView(long key);
        string OpenView(long key);
        string OpenExternal(string path);
        string PickBook(string title, string currentPath);
        XlsxWorkbookInfo ReadBook(string path, out string error);
        XlsxSheet ReadSheet(string path, string sheetName, out string error);
        List<TableEntry> ReadTables();
        TableModelChange Read(ModelChange change, ICollection<long> keys);
        TableLinkStatus Probe(TableLink link);
        double ProjectWidthMm(out bool found);
        bool HasLegend();
        long ActiveView();
        long ActiveViewOf(RevitChange change);
        bool Confirm(string text);
        void Message(string text);
    }
}

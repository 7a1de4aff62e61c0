/*
 * Declares the contracts and enumerations shared by the sheet import code. The import service
 * interface covers export, row and cell lookups, validation, path resolution and sheet deletion. A
 * geometry interface exposes sheet height in millimetres, and small enums describe layout, load
 * state, change status, regions, export style and range sources. Only declarations appear here.
 */
using Sheets;
using AlraDex.TableImport.Models;
using System;
using System.Collections.Generic;

namespace Sheets
{
    public interface IImportService
    {
        /// <summary>
        /// Returns nothing, so completion is reported only through the onCompleted callback.
        /// </summary>
        void ExportSheet(string path, EditorFilter.EditQueue queue, Action onCompleted);
        List<ViewEntry> ListEntries();
        bool IsReady();
        /// <summary>
        /// Returns the height and gives a second result through the exceeded flag.
        /// </summary>
        double MeasureHeight([System.Runtime.InteropServices.Out] out bool exceeded);
        long GetRowCount();
        SyncChanges BuildPlan(EditorFilter.ModelChange change, ICollection<long> ids);
        long GetRegionOffset(EditorFilter.RevitChange change);
        SheetBuildReport ApplySettings(ImportSettings settings, long id);
        List<ViewIssue> FilterRows(IList<long> ids);
        string GetColumnName(long index);
        string GetRowLabel(long index);
        string GetCellText(long index);
        string Normalize(string value);
        ChangeStatus Validate(ImportRecord record);
        string ResolvePath(string basePath, string relativePath);
        bool IsValidName(string name);
        void DeleteSheet(string name);
        string BuildKey(string name);
    }
    public interface ISheetGeometry
    {
        double SheetHeightMm { get; }
    }
    public enum SheetLayout { AsBuilt, AsBook }
    public enum LoadState { Empty, Missing, Error, Loading, Loaded }
    public enum ChangeStatus { Ok, Changed, Missing, Unknown }
}
namespace Sheets
{
    /// <summary>
    /// Internal, so it can be used only within its own assembly.
    /// </summary>
    internal enum RegionKind { Data, ColumnHeaders, RowHeaders }
}
namespace Sheets
{
    public enum ExportStyle { None, Draft, Table, Many }
    public enum RangeSource { UsedCells, PrintArea, Custom, Named }
}
namespace AlraDex.TableImport.Models
{
    /// <summary>
    /// Repeats the first three members of RangeSource in another namespace; RangeSource adds Named.
    /// </summary>
    public enum ImportArea { UsedCells, PrintArea, Custom }
    public enum ImportTarget { CreateView, ExistingView }
    public enum ImportViewKind { Drafting, Legend, Schedule }
}

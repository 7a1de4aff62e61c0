/*
 * Holds the settings of one table import, together with the size and write time its source file
 * had at import, so the source can later be checked for change. ApplySnapshot stores that stamp,
 * and GetSourceStatus compares it against the file on disk. The record converts to and from
 * ImportSettings so the import can be re-run into an existing view.
 */
using System;
using System.IO;
using AlraDex.TableImport;
using AlraDex.TableImport.Models;

namespace Sheets {
   public class ImportRecord
   {
      public string FilePath = string.Empty;
      public string SheetName = string.Empty;
      public string Range = string.Empty;
      public ImportArea Area;
      public ImportViewKind ViewKind;
      public bool KeepFormatting = true;
      public bool DrawGrid;
      public double SizeFactor = 1.0;
      public bool UseViewScale = true;
      public int ViewScale = 100;
      public DateTime SourceStampUtc;
      public long SourceSize;
      public DateTime ImportedUtc;
      public bool OwnMarked;

      /// <summary>
      /// Size is compared first, and any difference means Changed. Otherwise the write time may
      /// differ by up to 1.5 seconds and still count as Ok, so a 1.2 second difference with equal
      /// size gives Ok. Any exception reports Missing.
      /// </summary>
      public ChangeStatus GetSourceStatus()
      {
         try {
            if (string.IsNullOrWhiteSpace(FilePath) || !File.Exists(FilePath))
               return ChangeStatus.Missing;
            var fi = new FileInfo(FilePath);
            if (fi.Length != SourceSize)
               return ChangeStatus.Changed;
            return Math.Abs((fi.LastWriteTimeUtc - SourceStampUtc).TotalSeconds) > 1.5
               ? ChangeStatus.Changed
               : ChangeStatus.Ok;
         }
         catch { return ChangeStatus.Missing; }
      }

      public string GetStatusText() { return DescribeStatus(GetSourceStatus()); }

      public static string DescribeStatus(ChangeStatus state)
      {
         switch (state) {
            case ChangeStatus.Changed: return Loc.Ui_ViewMgr_StChanged;
            case ChangeStatus.Missing: return Loc.Ui_ViewMgr_StMissing;
            case ChangeStatus.Unknown: return Loc.Ui_ViewMgr_StUnknown;
            default:                   return Loc.Ui_ViewMgr_StOk;
         }
      }

      public void ApplySnapshot(FileSnapshot stamp)
      {
         ImportedUtc = DateTime.UtcNow;
         // A missing file is stamped with size 0 and DateTime.MinValue; these values only matter
         // if a file appears at the path later.
         SourceSize = stamp.Exists ? stamp.Size : 0;
         SourceStampUtc = stamp.Exists ? stamp.WrittenUtc : DateTime.MinValue;
      }

      /// <summary>
      /// Target is always ExistingView, a null hint becomes an empty view name, and Normalize runs
      /// before the settings are returned.
      /// </summary>
      public ImportSettings ToImportSettings(string viewNameHint)
      {
         var s = new ImportSettings {
            LastFile = FilePath,
            SheetName = SheetName,
            Area = Area,
            Range = Range,
            Target = ImportTarget.ExistingView,
            ViewKind = ViewKind,
            ViewName = viewNameHint ?? string.Empty,
            KeepFormatting = KeepFormatting,
            DrawGrid = DrawGrid,
            SizeFactor = SizeFactor,
            UseViewScale = UseViewScale,
            ViewScale = ViewScale,
         };
         s.Normalize();
         return s;
      }

      /// <summary>
      /// Range comes from the argument rather than from the settings, and null strings become
      /// empty; ApplySnapshot then sets ImportedUtc to the current time.
      /// </summary>
      public static ImportRecord FromImportSettings(ImportSettings s, string range, FileSnapshot stamp)
      {
         var r = new ImportRecord {
            FilePath = s.LastFile ?? string.Empty,
            SheetName = s.SheetName ?? string.Empty,
            Area = s.Area,
            Range = range ?? string.Empty,
            ViewKind = s.ViewKind,
            KeepFormatting = s.KeepFormatting,
            DrawGrid = s.DrawGrid,
            SizeFactor = s.SizeFactor,
            UseViewScale = s.UseViewScale,
            ViewScale = s.ViewScale,
         };
         r.ApplySnapshot(stamp);
         return r;
      }
   }
}

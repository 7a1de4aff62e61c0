/*
 * Keeps the source path, sheet, range and options of one table import, together with the source
 * file's size and write time at import. FromImportSettings copies the settings and stamps the file
 * through RecordSource. CheckSource later compares the file on disk against that stamp, and
 * StatusTextOf turns the result into display text. ToImportSettings turns the record back into
 * settings for re-importing into an existing view.
 */
using System;
using System.IO;
using AlraDex.TableImport.Models;

namespace ImportSourceTracking;

/// <summary>Remembers an imported table's source file and the settings it was imported with.</summary>
public class ImportRecord {
    public ImportArea Area;

    public ImportViewKind ViewKind;

    public bool DrawGrid;

    public DateTime SourceStampUtc = DateTime.MinValue;

    public long SourceSize;

    public DateTime ImportedUtc = DateTime.MinValue;

    public bool OwnMarked;

    /// <summary>Compares the source file on disk with the recorded size and write time.</summary>
    public ValidationStatus CheckSource() {
        try {
            // A blank path counts as Missing, the same as a file that is absent from disk.
            if (string.IsNullOrWhiteSpace(FilePath) || !File.Exists(FilePath)) return ValidationStatus.Missing;
            FileInfo info = new FileInfo(FilePath);
            if (info.Length != SourceSize) return ValidationStatus.Changed;
            // Size is checked first, so any change in length is Changed whatever the time. A write
            // time is Changed only if it differs by more than 1.5 seconds: recorded 10:00:00.0
            // against 10:00:01.2 on disk is 1.2 seconds, so the result is Ok.
            return Math.Abs((info.LastWriteTimeUtc - SourceStampUtc).TotalSeconds) > 1.5 ? ValidationStatus.Changed : ValidationStatus.Ok;
        } catch {
            // Any exception, such as access being denied, is reported as Missing rather than
            // thrown.
            return ValidationStatus.Missing;
        }
    }

    public string GetStatusText() => StatusTextOf(CheckSource());

    /// <summary>
    /// CheckSource never returns Unknown, so only callers passing it get "not checked yet". The
    /// default branch covers Ok and any other value.
    /// </summary>
    public static string StatusTextOf(ValidationStatus status) {
        switch (status) {
            case ValidationStatus.Changed: return "PPT file changed";
            case ValidationStatus.Missing: return "file is missing";
            case ValidationStatus.Unknown: return "not checked yet";
            default: return "unchanged";
        }
    }

    /// <summary>Stores the import time and the source file's size and write time.</summary>
    public void RecordSource(FileStamp stamp) {
        ImportedUtc = DateTime.UtcNow;
        // A missing stamp stores zero size and MinValue. If the file appears later, CheckSource
        // reports Changed.
        SourceSize = stamp.Exists ? stamp.Size : 0;
        SourceStampUtc = stamp.Exists ? stamp.WrittenUtc : DateTime.MinValue;
    }

    /// <summary>Builds settings that re-import into the named existing view.</summary>
    public ImportSettings ToImportSettings(string viewName) {
        // The target is always an existing view, and a null view name becomes empty.
        ImportSettings settings = new ImportSettings {
            LastFile = FilePath, SheetName = SheetName, Area = Area, Range = Range,
            Target = ImportTarget.ExistingView, ViewKind = ViewKind, ViewName = viewName ?? string.Empty,
            KeepFormatting = KeepFormatting, DrawGrid = DrawGrid,
            SizeFactor = SizeFactor, UseViewScale = UseViewScale, ViewScale = ViewScale
        };
        settings.Normalize();
        return settings;
    }

    public static ImportRecord FromImportSettings(ImportSettings settings, string range, FileStamp stamp) {
        // Null strings from the settings become empty. Range comes from the parameter, not from
        // the settings.
        ImportRecord record = new ImportRecord {
            FilePath = settings.LastFile ?? string.Empty, SheetName = settings.SheetName ?? string.Empty,
            Area = settings.Area, Range = range ?? string.Empty, ViewKind = settings.ViewKind,
            KeepFormatting = settings.KeepFormatting, DrawGrid = settings.DrawGrid,
            SizeFactor = settings.SizeFactor, UseViewScale = settings.UseViewScale, ViewScale = settings.ViewScale
        };
        record.RecordSource(stamp);
        return record;
    }

    public string FilePath = string.Empty;

    public string SheetName = string.Empty;

    public string Range = string.Empty;

    public bool KeepFormatting = true;

    public double SizeFactor = 1.0;

    public bool UseViewScale = true;

    public int ViewScale = 100;
}

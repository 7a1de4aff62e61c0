using System;
using System.Globalization;
using System.IO;

namespace ImportSourceTracking;

/// <summary>
/// Size plus last-write stamp of a file, taken once and reused.
/// </summary>
public struct FileStamp
{
    /// <summary>Whether the file exists at all.</summary>
    public bool Exists;

    /// <summary>File length in bytes, zero when missing.</summary>
    public long Size;

    /// <summary>UTC write time, minimum value when missing.</summary>
    public DateTime WrittenUtc;

    /// <summary>Snapshot of a file, never throwing on a missing path.</summary>
    public static FileStamp Read(string path)
    {
        try
        {
            // A blank path, a missing file and an access failure all give the default snapshot:
            // not existing, size zero, minimum time.
            if (string.IsNullOrWhiteSpace(path)) return default(FileStamp);
            FileInfo info = new FileInfo(path);
            if (!info.Exists) return default(FileStamp);
            return new FileStamp { Exists = true, Size = info.Length, WrittenUtc = info.LastWriteTimeUtc };
        }
        catch
        {
            return default(FileStamp);
        }
    }

    /// <summary>Stable comparison string for this snapshot.</summary>
    public string Key =>
        Exists ? Size.ToString(CultureInfo.InvariantCulture) + "|" + WrittenUtc.Ticks.ToString(CultureInfo.InvariantCulture) : null;
}

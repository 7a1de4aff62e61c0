/*
 * Stores pending history entries in a local text file and reads them back. WriteAtomically writes
 * a header line and one line per entry through WriteEntries and FormatEntry into a temporary file,
 * then moves that file into place. LoadAndDeleteQueue reads the lines back through ReadEntries and
 * ParseEntry and deletes the file as it does so. FormatEntry and ParseEntry share a fixed order of
 * eleven fields: ticks, action number, element id, then eight text fields that pass through Escape
 * and Unescape. Loading holds a lock file beside the queue for as long as it reads, so two loaders
 * cannot read the same file at the same time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace Helpers
{
    /// <summary>
    /// Local file that keeps history entries which could not be written yet, one
    /// tab-separated line per entry after a header line.
    /// </summary>
    public static partial class HistoryFileQueue
    {
        public const string FileName = "model-history-queue.txt";
        private const string Header = "alradex-history-queue 1";
        private const int MaxEntries = 20000;
        private const int Attempts = 5;

        /// <summary>
        /// Any exception raised while building or checking the path is reported as no file instead
        /// of being thrown.
        /// </summary>
        public static bool QueueFileExists()
        {
            try
            {
                return File.Exists( QueuePath() );
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Writes the entries to a temporary file beside <paramref name="path"/> and then
        /// replaces or moves it into place, so a reader never sees a half-written file.
        /// </summary>
        public static void WriteAtomically( string path, IList<HistoryEntry> entries )
        {
            // The temporary name joins the target path, a separator and a fresh GUID, so writers
            // to the same target get different temporary files. FileMode.CreateNew below throws
            // instead of overwriting if that name already exists.
            string temp = path + HistorySql.TempSeparator() + Guid.NewGuid().ToString( HistorySql.GuidFormat() ) + HistorySql.TempExtension();
            try
            {
                using ( FileStream stream = new FileStream( temp, FileMode.CreateNew, FileAccess.Write, FileShare.None ) )
                {
                    WriteEntries( stream, entries );
                    // Flush(true) asks the operating system to write the bytes through to disk
                    // before the file is swapped in, so the file that replaces the target is
                    // complete on disk and not only in a cache.
                    stream.Flush( true );
                }

                // File.Replace needs an existing destination and File.Move throws if the
                // destination exists, hence the branch. The replace keeps no backup copy (null)
                // and ignores errors when merging metadata (true).
                if ( File.Exists( path ) )
                {
                    File.Replace( temp, path, null, true );
                    return;
                }

                File.Move( temp, path );
            }
            finally
            {
                // After a successful replace or move the temporary file is gone. It remains only
                // when writing or moving failed, and then it is removed here while the original
                // exception still propagates. A failing delete is swallowed so that it cannot hide
                // that exception.
                try
                {
                    if ( File.Exists( temp ) )
                    {
                        File.Delete( temp );
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Opens or creates a lock file beside the queue file with FileShare.None. While one caller
        /// holds it, any other attempt to open it throws until the holder disposes it.
        /// </summary>
        private static FileStream OpenLock()
        {
            return new FileStream( QueuePath() + HistorySql.LockSuffix(), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None );
        }

        /// <summary>
        /// Reads every entry of the queue file and deletes the file. Returns an empty list when
        /// the file is missing or cannot be read.
        /// </summary>
        public static List<HistoryEntry> LoadAndDeleteQueue()
        {
            try
            {
                if ( !File.Exists( QueuePath() ) )
                {
                    return new List<HistoryEntry>();
                }

                // The lock is taken before the queue file is opened and is held until reading
                // finishes. If another process holds it, the IOException is caught below and the
                // caller gets an empty list, while the file stays in place for a later attempt.
                using ( OpenLock() )
                {
                    // DeleteOnClose removes the queue file when this stream is disposed, whatever
                    // ReadEntries returned. From then on the loaded entries exist only in the
                    // caller's list.
                    using ( FileStream stream = new FileStream( QueuePath(), FileMode.Open, FileAccess.Read, FileShare.None, 4096, FileOptions.DeleteOnClose ) )
                    {
                        return ReadEntries( stream );
                    }
                }
            }
            catch
            {
                return new List<HistoryEntry>();
            }
        }

        private static List<HistoryEntry> ReadEntries( Stream stream )
        {
            List<HistoryEntry> entries = new List<HistoryEntry>();
            stream.Position = 0;
            // Reading restarts at offset zero. The reader uses UTF-8 without encoding detection
            // and leaves the stream open, so disposing the stream stays with the caller.
            StreamReader reader = new StreamReader( stream, new UTF8Encoding( false ), false, 4096, true );

            string header = reader.ReadLine();
            // A missing first line, or one that differs from the header in any way (the comparison
            // is ordinal), makes the whole file count as empty.
            if ( header == null || !string.Equals( header, HistorySql.QueueHeader(), StringComparison.Ordinal ) )
            {
                return entries;
            }

            string line;
            while ( ( line = reader.ReadLine() ) != null )
            {
                // Lines that fail to parse are skipped one at a time, so one damaged line does not
                // lose the lines after it.
                HistoryEntry entry = ParseEntry( line );
                if ( entry != null )
                {
                    entries.Add( entry );
                }
            }

            return entries;
        }

        private static void WriteEntries( Stream stream, IList<HistoryEntry> entries )
        {
            // The writer leaves the stream open for the caller's Flush(true) and uses the line
            // break from HistorySql. The Flush at the end pushes buffered text into the stream
            // before that happens.
            StreamWriter writer = new StreamWriter( stream, new UTF8Encoding( false ), 4096, true ) { NewLine = HistorySql.LineBreak() };
            writer.WriteLine( HistorySql.QueueHeader() );
            foreach ( HistoryEntry entry in entries )
            {
                writer.WriteLine( FormatEntry( entry ) );
            }
            writer.Flush();
        }

        public static string FormatEntry( HistoryEntry entry )
        {
            CultureInfo culture = CultureInfo.InvariantCulture;
            // A Local moment is converted to UTC. Utc and Unspecified values are written with
            // their ticks unchanged, and ParseEntry marks every moment it reads as Utc.
            DateTime moment = entry.MomentUtc.Kind == DateTimeKind.Local ? entry.MomentUtc.ToUniversalTime() : entry.MomentUtc;

            // This order is the field order ParseEntry reads: index 0 ticks, 1 action number, 2
            // element id, and 3 to 10 the escaped texts from user name to operation. Null texts
            // are written as empty, so they come back as empty strings, not null.
            return string.Join( HistorySql.FieldSeparator(), new[]
            {
                moment.Ticks.ToString( culture ),
                ( (int)entry.Action ).ToString( culture ),
                entry.ElementId.ToString( culture ),
                Escape( entry.UserName ),
                Escape( entry.ModelName ),
                Escape( entry.Category ),
                Escape( entry.TypeName ),
                Escape( entry.ElementName ),
                Escape( entry.LevelName ),
                Escape( entry.WorksetName ),
                Escape( entry.Operation )
            } );
        }

        public static HistoryEntry ParseEntry( string line )
        {
            if ( string.IsNullOrEmpty( line ) )
            {
                return null;
            }

            // The line must split on tab into exactly eleven fields. Any other count, for example
            // from a raw tab inside a text field, drops the line.
            string[] fields = line.Split( '\t' );
            if ( fields.Length != 11 )
            {
                return null;
            }

            CultureInfo culture = CultureInfo.InvariantCulture;
            long ticks;
            long elementId;
            int action;

            // Ticks must lie within the DateTime range, because new DateTime below would throw
            // otherwise. The action number must be a defined ChangeKind value.
            if ( !long.TryParse( fields[0], NumberStyles.Integer, culture, out ticks )
                || ticks < DateTime.MinValue.Ticks || ticks > DateTime.MaxValue.Ticks )
            {
                return null;
            }

            if ( !int.TryParse( fields[1], NumberStyles.Integer, culture, out action ) || !Enum.IsDefined( typeof( ChangeKind ), action ) )
            {
                return null;
            }

            if ( !long.TryParse( fields[2], NumberStyles.Integer, culture, out elementId ) )
            {
                return null;
            }

            return new HistoryEntry
            {
                MomentUtc = new DateTime( ticks, DateTimeKind.Utc ),
                Action = (ChangeKind)action,
                ElementId = elementId,
                UserName = Unescape( fields[3] ),
                ModelName = Unescape( fields[4] ),
                Category = Unescape( fields[5] ),
                TypeName = Unescape( fields[6] ),
                ElementName = Unescape( fields[7] ),
                LevelName = Unescape( fields[8] ),
                WorksetName = Unescape( fields[9] ),
                Operation = Unescape( fields[10] )
            };
        }

        private static string Escape( string value )
        {
            // Null or empty text becomes an empty string. Each backslash, tab, newline and
            // carriage return is replaced by its escape string from HistorySql, and every other
            // character is copied as it is.
            if ( string.IsNullOrEmpty( value ) )
            {
                return string.Empty;
            }

            StringBuilder builder = new StringBuilder( value.Length );
            foreach ( char c in value )
            {
                switch ( c )
                {
                    case '\\':
                        builder.Append( HistorySql.EscapedBackslash() );
                        break;
                    case '\t':
                        builder.Append( HistorySql.EscapedTab() );
                        break;
                    case '\n':
                        builder.Append( HistorySql.EscapedNewLine() );
                        break;
                    case '\r':
                        builder.Append( HistorySql.EscapedReturn() );
                        break;
                    default:
                        builder.Append( c );
                        break;
                }
            }

            return builder.ToString();
        }

        private static string Unescape( string value )
        {
            // Text without a backslash is returned unchanged, and null becomes empty.
            if ( string.IsNullOrEmpty( value ) || value.IndexOf( '\\' ) < 0 )
            {
                return value ?? string.Empty;
            }

            StringBuilder builder = new StringBuilder( value.Length );
            for ( int i = 0; i < value.Length; i++ )
            {
                char c = value[i];
                // A lone backslash as the very last character is kept as a literal backslash.
                if ( c != '\\' || i + 1 >= value.Length )
                {
                    builder.Append( c );
                    continue;
                }

                // The backslash and the character after it are consumed together. An n, r or t
                // becomes a newline, carriage return or tab, and any other character stands for
                // itself, so two backslashes give one. Example: the four characters a, backslash,
                // t, b become a, tab, b.
                char next = value[++i];
                switch ( next )
                {
                    case 'n':
                        builder.Append( '\n' );
                        break;
                    case 'r':
                        builder.Append( '\r' );
                        break;
                    case 't':
                        builder.Append( '\t' );
                        break;
                    default:
                        builder.Append( next );
                        break;
                }
            }

            return builder.ToString();
        }
    }
}

/*
 * Keeps a model's review items in a JSON issue file and works out the names and paths of issue and
 * clash-result files. Saving takes an exclusive lock file next to the target, named by AddSuffix,
 * and holds it for the whole write. The JSON text is built by hand and written through a temporary
 * file that is then swapped in for the target. Loading opens the file with shared access, copies
 * it into memory, and parses it with System.Text.Json. It reports Missing, Unreadable, Corrupt or
 * Ok, with records keyed by item key.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Threading;
using Strings;

namespace ClashReporting
{
    /// <summary>
    /// The shareable issue file (`<model>.zalvinex.json`) kept beside a model,
    /// and the file naming convention for clash result files.
    /// </summary>
    public static partial class IssueFileStore
    {
        /// <summary>
        /// Written into every document that SerializeDocument produces.
        /// </summary>
        private const int CurrentVersion = 1;

        /// <summary>Suffix of a comment file.</summary>
        public const string Extension = ".zalvinex.json";

        private const int ReadAttempts = 3;

        /// <summary>
        /// The lock wait used by the SaveIssues overload that takes no wait argument.
        /// </summary>
        public static readonly TimeSpan DefaultLockWait = TimeSpan.FromSeconds(5);
        private static readonly TimeSpan ReadPause = TimeSpan.FromMilliseconds(250);

        // ---- file naming ------------------------------------------------

        public static string ResolveFileName(ClashReport report, string folder)
        {
            string ignored;
            return ResolveFileName(report, folder, out ignored);
        }

        /// <summary>
        /// The state file's path: in the shared folder when it can be used (otherwise
        /// <paramref name="problem"/> says why), next to an XML report, or in the profile.
        /// </summary>
        public static string ResolveFileName(ClashReport report, string folder, out string problem)
        {
            problem = null;
            // Creating the folder both makes it when absent and tests that it can be used. On
            // failure, the reason goes to problem and null is passed to ClashStateStore.PathFor
            // instead of the folder.
            if (!string.IsNullOrWhiteSpace(folder))
            {
                try
                {
                    Directory.CreateDirectory(folder);
                }
                catch (Exception ex)
                {
                    problem = DescribeFailure(folder, ex);
                    folder = null;
                }
            }
            return AlraDex.ClashManager.Services.ClashStateStore.PathFor(report, folder);
        }

        /// <summary>
        /// Holds the lock for the whole write; disposing it closes the lock file, which
        /// DeleteOnClose then removes. When the lock cannot be had within wait, the failure
        /// describes an IOException naming the lock file. On success Written is items.Count, so
        /// items must not be null.
        /// </summary>
        public static OperationResult SaveIssues(string path, string source, ICollection<ReviewItem> items, TimeSpan wait)
        {
            using (IDisposable fileLock = AcquireFileLock(path, wait))
            {
                // A using statement accepts a null resource and simply disposes nothing.
                if (fileLock == null)
                {
                    return OperationResult.Failure(DescribeFailure(path, new IOException(AddSuffix(path))));
                }
                string error = WriteAtomically(path, SerializeDocument(source, items));
                return error == null ? new OperationResult { Written = items.Count } : OperationResult.Failure(error);
            }
        }

        private static string DescribeFailure(string path, Exception error)
        {
            return AlraDex.Core.RevitErrors.ExplainFile(path, error);
        }

        /// <summary>
        /// Gives the lock-file path that AcquireFileLock opens and that the lock failure message
        /// names.
        /// </summary>
        public static string AddSuffix(string path)
        {
            return path + StringTable.GetString295();
        }

        /// <summary>
        /// Clash-results file for a run. Routines that produce more than one
        /// result file at the same stamp get a numeric suffix.
        /// </summary>
        public static string BuildTimestampedName(string baseName, DateTime utc, int attempt = 1)
        {
            return baseName + StringTable.GetString260()
                 + utc.ToString(StringTable.GetString296(), CultureInfo.InvariantCulture)
                 + (attempt > 1 ? StringTable.GetString286() + attempt.ToString(CultureInfo.InvariantCulture) : string.Empty)
                 + StringTable.GetString297();
        }

        /// <summary>
        /// For a Telretia source, the name is a fixed prefix plus SourcePath with every occurrence
        /// of one fragment removed, or a placeholder when SourcePath is null. Otherwise it is
        /// SourcePath's file name without extension, Title when the path is blank, or a default
        /// stem. Only the stem is sanitized, so the appended suffix stays intact.
        /// </summary>
        private static string DefaultFileName(ClashReport report)
        {
            if (report.Source == ExportFormat.Telretia)
            {
                return Sanitize(StringTable.GetString298()
                    + (report.SourcePath ?? StringTable.GetString299()).Replace(StringTable.GetString300(), string.Empty))
                    + StringTable.GetString301();
            }
            string stem = string.IsNullOrWhiteSpace(report.SourcePath)
                ? report.Title
                : Path.GetFileNameWithoutExtension(report.SourcePath);
            return Sanitize(string.IsNullOrWhiteSpace(stem) ? StringTable.GetString302() : stem) + StringTable.GetString301();
        }

        /// <summary>
        /// Makes a model's name safe for the file system: invalid characters and
        /// directory separators become '-'.
        /// </summary>
        static string Sanitize(string name)
        {
            var sb = new StringBuilder(name.Length);
            var invalid = Path.GetInvalidFileNameChars();
            foreach (var c in name)
                sb.Append(Array.IndexOf(invalid, c) >= 0 || c == '/' || c == '\\' ? '-' : c);
            return sb.ToString().Trim(' ', '-');
        }

        // ---- sidecar I/O ------------------------------------------------

        /// <summary>
        /// Reads issues from <paramref name="path"/>. Never throws for I/O:
        /// an unreadable file is reported through Status/Error rather than
        /// raised, so a locked file never aborts the calling operation.
        /// </summary>
        public static LoadResult2 LoadIssues(string path)
        {
            var result = new LoadResult2 { Status = LoadResult.Missing, Records = new Dictionary<string, ReviewItem>(StringComparer.Ordinal) };
            if (string.IsNullOrWhiteSpace(path)) return result;

            byte[] bytes;
            ReviewDocument data;
            try
            {
                // FileShare.ReadWrite and Delete let the read succeed while another process holds
                // the file open for writing or deletion. The bytes are copied out so the file is
                // closed before parsing.
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete))
                using (var ms = new MemoryStream())
                {
                    fs.CopyTo(ms);
                    bytes = ms.ToArray();
                }
            }
            catch (FileNotFoundException) { return result; }
            catch (DirectoryNotFoundException) { return result; }
            catch (Exception ex)
            {
                result.Status = LoadResult.Unreadable;
                result.Error = DescribeFailure(path, ex);
                return result;
            }

            try
            {
                using (var ms = new MemoryStream(bytes))
                {
                    data = ParseDocument(ms);
                }
            }
            catch (Exception)
            {
                // Every parse exception is reported with one fixed message instead of the
                // exception text.
                result.Status = LoadResult.Corrupt;
                result.Error = StringTable.GetString303();
                return result;
            }

            if (data == null)
            {
                // `null` is valid JSON and deserializes without error.
                result.Status = LoadResult.Corrupt;
                result.Error = StringTable.GetString304();
                return result;
            }

            // A document without an items array loads as Ok with no records.
            result.Status = LoadResult.Ok;
            if (data.items == null) return result;

            foreach (var item in data.items)
            {
                // Entries without a key cannot be looked up, so they are skipped.
                if (item == null || string.IsNullOrEmpty(item.key)) continue;
                // Last one wins on a duplicate key.
                result.Records[item.key] = item;
            }
            return result;
        }

        /// <summary>
        /// Property names match case-insensitively, so "Items" or "KEY" in a hand-edited file still
        /// bind to the lower-case fields.
        /// </summary>
        private static ReviewDocument ParseDocument(Stream stream)
        {
            // Encoding.UTF8 lets the reader skip a BOM left by a hand edit.
            using (var reader = new StreamReader(stream, Encoding.UTF8))
            {
                return JsonSerializer.Deserialize<ReviewDocument>(
                    reader.ReadToEnd(),
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            }
        }

        public static OperationResult SaveIssues(string path, string source, ICollection<ReviewItem> items)
        {
            return SaveIssues(path, source, items, DefaultLockWait);
        }

        /// <summary>
        /// Takes an exclusive lock file beside <paramref name="path"/>, retrying
        /// with a short random pause until <paramref name="wait"/> runs out.
        /// Null when the lock could not be taken.
        /// </summary>
        public static IDisposable AcquireFileLock(string path, TimeSpan wait)
        {
            string lockPath = AddSuffix(path);
            DateTime deadline = DateTime.UtcNow + wait;
            var jitter = new Random(Environment.TickCount ^ Thread.CurrentThread.ManagedThreadId);
            while (true)
            {
                try
                {
                    return new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite,
                        FileShare.None, 1, FileOptions.DeleteOnClose);
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }

                if (DateTime.UtcNow >= deadline) return null;
                Thread.Sleep(100 + jitter.Next(150));
            }
        }

        /// <summary>
        /// Writes through a temporary file and swaps it in. Null on success,
        /// otherwise a message describing the failure.
        /// </summary>
        private static string WriteAtomically(string path, string content)
        {
            string temp = path + StringTable.GetString260()
                + Guid.NewGuid().ToString(StringTable.GetString291()).Substring(0, 8)
                + StringTable.GetString292();
            try
            {
                File.WriteAllText(temp, content, new UTF8Encoding(false));
                if (File.Exists(path))
                {
                    try
                    {
                        File.Replace(temp, path, null, true);
                    }
                    catch (PlatformNotSupportedException)
                    {
                        File.Copy(temp, path, true);
                    }
                }
                else
                {
                    File.Move(temp, path);
                }
                return null;
            }
            catch (Exception ex)
            {
                return DescribeFailure(path, ex);
            }
            finally
            {
                // After a copy fallback or a failure the temporary file remains and is removed
                // here. Errors while removing it are dropped so they cannot override the value
                // already being returned.
                try
                {
                    if (File.Exists(temp)) File.Delete(temp);
                }
                catch { }
            }
        }

        /// <summary>
        /// Formatted with invariant culture; SerializeDocument writes this stamp into each saved
        /// document.
        /// </summary>
        public static string UtcTimestamp()
        {
            return DateTime.UtcNow.ToString(StringTable.GetString51(), CultureInfo.InvariantCulture);
        }

        // ---- building a document ----------------------------------------

        private static string SerializeDocument(string source, ICollection<ReviewItem> items)
        {
            var sb = new StringBuilder(items.Count * 160 + 128);
            sb.Append(StringTable.GetString312());
            sb.Append(StringTable.GetString313()).Append(CurrentVersion).Append(StringTable.GetString314());
            sb.Append(StringTable.GetString315()).Append(JsonString(source)).Append(StringTable.GetString314());
            sb.Append(StringTable.GetString316()).Append(JsonString(UtcTimestamp())).Append(StringTable.GetString314());
            sb.Append(StringTable.GetString317());
            bool first = true;
            foreach (var item in items)
            {
                if (!first) sb.Append(StringTable.GetString314());
                first = false;
                sb.Append(StringTable.GetString318()).Append(JsonString(item.key))
                  .Append(StringTable.GetString319()).Append(JsonString(item.state))
                  .Append(StringTable.GetString320()).Append(JsonString(item.comment))
                  .Append(StringTable.GetString321()).Append(JsonString(item.assignee))
                  .Append(StringTable.GetString322()).Append(JsonString(item.author))
                  .Append(StringTable.GetString323()).Append(JsonString(item.changed))
                  .Append(StringTable.GetString324()).Append(JsonString(item.test))
                  .Append(StringTable.GetString325()).Append(JsonString(item.name))
                  .Append(StringTable.GetString326());
            }
            sb.Append(StringTable.GetString327());
            return sb.ToString();
        }

        /// <summary>
        /// Wraps the value in double quotes. Quote, backslash and the five listed control
        /// characters are replaced with table escapes. Any other character below space becomes the
        /// GetString336 prefix plus its code in the GetString337 format, and all others are copied
        /// unchanged. A null value gives GetString328 instead of a quoted string.
        /// </summary>
        private static string JsonString(string value)
        {
            if (value == null) return StringTable.GetString328();
            var sb = new StringBuilder(value.Length + 2);
            sb.Append('"');
            foreach (char c in value)
            {
                switch (c)
                {
                    case '"': sb.Append(StringTable.GetString329()); continue;
                    case '\\': sb.Append(StringTable.GetString330()); continue;
                    case '\n': sb.Append(StringTable.GetString331()); continue;
                    case '\r': sb.Append(StringTable.GetString332()); continue;
                    case '\t': sb.Append(StringTable.GetString333()); continue;
                    case '\b': sb.Append(StringTable.GetString334()); continue;
                    case '\f': sb.Append(StringTable.GetString335()); continue;
                }
                if (c < ' ')
                    sb.Append(StringTable.GetString336())
                      .Append(((int)c).ToString(StringTable.GetString337(), CultureInfo.InvariantCulture));
                else
                    sb.Append(c);
            }
            sb.Append('"');
            return sb.ToString();
        }
    }
}

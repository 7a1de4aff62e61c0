/*
 * Packs settings files from the working folder into a ZIP profile and unpacks such a profile back
 * into that folder. Export selects files by extension, skipping excluded top-level folders, and
 * runs each file through Tidy to blank secret-looking values. It then builds the archive in a
 * temporary file before swapping it into place. Preview and import both go through ReadManifest,
 * which requires the marker entry, maps entries to locations with Target, and lets GuardAdjust
 * rewrite or refuse XML that differs from this machine's files. Import writes each accepted file
 * through its own temporary file and reports counts and problems.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using Batching;
using la;
using AlraDex.Core.Ai;

namespace App.Store
{
    /// <summary>
    /// Перенос настроек на другой компьютер: один архив-профиль с файлами настроек
    /// из рабочей папки. Экспорт собирает архив, импорт проверяет его и раскладывает
    /// файлы обратно.
    /// </summary>
    public static class SettingsProfile
    {
        /// <summary>
        /// ReadManifest requires this entry name, and Target rejects it, so the marker is never
        /// extracted into the working folder.
        /// </summary>
        private const string MarkerName = "alradex-profile.txt";
        /// <summary>
        /// Only the presence of the marker entry is checked on import; this text itself is never
        /// compared.
        /// </summary>
        private const string Marker = "AlraDex: профиль настроек";

        /// <summary>
        /// Tidy on export and Leaves on import share this pattern, so the same element names count
        /// as secret in both directions. It is tested against element names only, ignoring case.
        /// </summary>
        private static readonly Regex Secret = new Regex(Messages.hC(), RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Только то, что является настройкой. Секреты не исключаются —
        /// <see cref="ExportProfile"/> прогоняет каждый файл через <see cref="Tidy"/>, который
        /// затирает их значения, так что профиль получается безопасным к пересылке.
        /// </summary>
        private static readonly string[] Kept = { ".xml", Messages.hc(), Messages.hD() };

        /// <summary>
        /// Top-level folder names that are neither exported nor imported. Personalized compares
        /// only the first path segment against them, ignoring case.
        /// </summary>
        private static readonly string[] Personal =
        {
            Messages.hd(), Messages.hE(), Messages.gZ(), Messages.he(), Messages.hF(), Messages.hf(),
            Messages.hG(), Messages.hg(), Messages.hH(), Messages.hh(), Messages.hI(), Messages.hi()
        };

        /// <summary>
        /// Файлы, в которых хранятся адреса серверов и локальные пути: при импорте их
        /// значения сверяются с теми, что уже есть на этом компьютере.
        /// </summary>
        private static readonly GuardRule[] Guards =
        {
            new GuardRule
            {
                // GuardAdjust converts the name to '/' separators before this test, so any slash
                // means a subfolder and only top-level files match. When several rules match, the
                // first one in array order is used.
                Matches = name => name.StartsWith(Messages.ki(), StringComparison.OrdinalIgnoreCase)
                    && name.EndsWith(".xml", StringComparison.OrdinalIgnoreCase)
                    && name.IndexOf('/') < 0,
                Title = Messages.hJ(),
                Addresses =
                {
                    [Messages.hj()] = new AddressRule { Label = Messages.hK(), Default = Messages.hk() }
                },
                KeepLocal = new[] { Messages.hL() },
                KeepLocalNote = Messages.hl()
            },
            new GuardRule
            {
                Matches = name => string.Equals(name, Messages.kJ(), StringComparison.OrdinalIgnoreCase),
                Title = Messages.hM(),
                Addresses =
                {
                    [Messages.hm()] = new AddressRule { Label = Messages.hN(), Default = Messages.hk() },
                    [Messages.hn()] = new AddressRule { Label = Messages.hO(), Default = string.Empty }
                }
            },
            new GuardRule
            {
                Matches = name => string.Equals(name, Messages.Ko(), StringComparison.OrdinalIgnoreCase),
                Title = Messages.ho(),
                Addresses =
                {
                    [Messages.hP()] = new AddressRule { Label = Messages.hp(), Default = new AiSettings().BaseUrl, HttpsOnly = true }
                }
            }
        };

        /// <summary>
        /// This reads AppPaths.Root each time, so export and import follow whatever that property
        /// returns at the moment of the call.
        /// </summary>
        public static string Root { get { return AppPaths.Root; } }

        /// <summary>
        /// Takes a path relative to Root in either separator style. For example "\Foo\a.xml"
        /// becomes "Foo/a.xml", and "Foo" is compared with Personal.
        /// </summary>
        private static bool Personalized(string entry)
        {
            if (string.IsNullOrEmpty(entry)) return false;
            // TrimStart removes the leading separator left when a full path is cut at Root without
            // a trailing separator.
            string first = entry.Replace('\\', '/').TrimStart('/').Split('/')[0];
            return Personal.Any(item => string.Equals(item, first, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Куда файл из архива ляжет в рабочей папке, или <c>null</c>, если его туда нельзя:
        /// файлы чужого типа и служебные папки не принимаются, а полный путь и <c>..</c> не
        /// должны выводить запись за пределы рабочей папки. Архивы пересылают, и их
        /// содержимое задает отправитель.
        /// </summary>
        private static string Target(string entry)
        {
            // Names ending in '/' are ZIP directory entries and carry no file content.
            if (string.IsNullOrEmpty(entry) || entry == MarkerName || entry.EndsWith("/")) return null;

            try
            {
                // The extension filter runs before path resolution, so entries of other types are
                // rejected even when their path is well formed.
                if (!Kept.Contains(Path.GetExtension(entry).ToLowerInvariant())) return null;

                string root = Path.GetFullPath(Root);
                // Appending the separator makes the prefix test strict. Without it, a root
                // "C:\Data" would also accept a resolved path under "C:\DataOld".
                if (!root.EndsWith(Path.DirectorySeparatorChar.ToString())) root = root + Path.DirectorySeparatorChar;

                // GetFullPath collapses ".." and honours rooted entries. For example, "../x.xml"
                // resolves to Root's parent folder and fails the prefix check below.
                string full = Path.GetFullPath(Path.Combine(root, entry.Replace('/', Path.DirectorySeparatorChar)));
                if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase)) return null;

                // The excluded-folder test runs on the resolved relative part, so "a/../Foo/b.xml"
                // is still recognised as lying under Foo.
                return Personalized(full.Substring(root.Length)) ? null : full;
            }
            catch
            {
                // Any path error, such as invalid characters, rejects only this entry instead of
                // failing the whole archive.
                return null;
            }
        }

        // ---- Экспорт ----

        /// <summary>Результат переноса: сколько файлов перенесено, очищено и пропущено, и что пошло не так.</summary>
        public sealed class OperationResult
        {
            /// <summary>
            /// Files counts entries written to the archive on export, or to disk on import.
            /// </summary>
            public int Files;
            /// <summary>
            /// Set only by export: the number of files whose text Tidy actually changed.
            /// </summary>
            public int Cleaned;
            /// <summary>
            /// Set only by import: items refused by GuardAdjust plus items whose write failed.
            /// </summary>
            public int Skipped;
            /// <summary>
            /// Null on success. When set, the details have usually gone to DiagnosticLog.
            /// </summary>
            public string Problem;
        }

        /// <summary>
        /// Собирает профиль во временный файл, а готовый переносит на место: прерванная
        /// запись не должна подменить уже существующий профиль обрывком.
        /// </summary>
        public static OperationResult ExportProfile(string file)
        {
            var report = new OperationResult();

            try
            {
                if (!Directory.Exists(Root))
                {
                    report.Problem = Messages.HL() + Root + Messages.Hl();
                    return report;
                }

                // GetFiles returns paths that begin with Root, so Substring yields the relative
                // part. Sorting fixes the entry order in the archive, whatever order the file
                // system enumerates in.
                List<string> sources = Directory.GetFiles(Root, "*", SearchOption.AllDirectories)
                    .Where(path => Kept.Contains(Path.GetExtension(path).ToLowerInvariant()))
                    .Where(path => !Personalized(path.Substring(Root.Length)))
                    .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
                    .ToList();

                // When nothing is selected, no archive is created and any existing file at the
                // destination stays untouched.
                if (sources.Count == 0)
                {
                    report.Problem = Messages.Hm();
                    return report;
                }

                // The temporary file sits in the destination's folder, which keeps the later
                // File.Replace or File.Move on the same volume.
                string tmp = file + Messages.HN();

                using (var stream = File.Create(tmp))
                using (var zip = new ZipArchive(stream, ZipArchiveMode.Create))
                {
                    // The marker goes in first; ReadManifest refuses any archive without it.
                    Put(zip, MarkerName, Marker);

                    foreach (string source in sources)
                    {
                        // For example, Root + "\sub\a.xml" gives "sub\a.xml", which is stored
                        // below as "sub/a.xml" because ZIP entry names use forward slashes.
                        string entry = source.Substring(Root.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                        string original = File.ReadAllText(source);
                        string clean = Tidy(original);
                        // Tidy returns the very same string instance when it replaced nothing, so
                        // this reference comparison counts exactly the files it changed.
                        if (!ReferenceEquals(clean, original)) report.Cleaned++;

                        Put(zip, entry.Replace(Path.DirectorySeparatorChar, '/'), clean);
                        report.Files++;
                    }
                }

                // The using blocks have closed the archive by this point, so the temporary file is
                // complete. File.Replace with a null backup keeps no copy of the previous profile.
                if (File.Exists(file)) File.Replace(tmp, file, null, true);
                else File.Move(tmp, file);
            }
            catch (Exception ex)
            {
                // Any failure, including failing to read one source file, produces a single
                // generic Problem. The exception type and message go only to the log.
                DiagnosticLog.A(Messages.HO() + Detail(ex));
                report.Problem = Messages.Ho();
            }

            return report;
        }

        private static void Put(ZipArchive zip, string entry, string text)
        {
            // Entries are written as UTF-8 without a BOM. Disposing the writer closes the entry
            // stream, which ZipArchive in Create mode requires before the next CreateEntry.
            using (var writer = new StreamWriter(zip.CreateEntry(entry, CompressionLevel.Optimal).Open(), new UTF8Encoding(false)))
            {
                writer.Write(text);
            }
        }

        /// <summary>
        /// Затирает значения настроек, похожих на секреты — ключи доступа и строки
        /// подключения, — чтобы они не уезжали на другой ПК. Файл, в котором ни одна
        /// настройка этого вида не нашлась, не трогается ни по байту.
        /// </summary>
        private static string Tidy(string text)
        {
            // Text with no '<' cannot contain an element, so the same instance comes back
            // unchanged.
            if (string.IsNullOrEmpty(text) || text.IndexOf('<') < 0) return text;

            // The pattern from Messages.HP() must define a group named "name". A match is kept
            // verbatim unless that name matches Secret; otherwise it is rebuilt from the name
            // alone and the matched value is dropped.
            string tidied = Regex.Replace(text, Messages.HP(), delegate(Match match)
            {
                if (!Secret.IsMatch(match.Groups["name"].Value)) return match.Value;
                return Messages.kh() + match.Groups["name"].Value + Messages.kI() + match.Groups["name"].Value + Messages.EC();
            });

            // Returning the input instance when nothing changed lets ExportProfile count cleaned
            // files by reference.
            return tidied == text ? text : tidied;
        }

        // ---- Импорт ----

        /// <summary>
        /// Проверка без записи: какие файлы из архива будут перенесены и что помешало
        /// его прочитать.
        /// </summary>
        public static List<string> ListProfileFiles(string file, out string problem)
        {
            // A thin wrapper over ReadProfileListing that drops the address notes.
            var report = ReadProfileListing(file);
            problem = report.Problem;
            return report.Files;
        }

        /// <summary>
        /// То же чтение вместе с замечаниями об адресах, которые в архиве расходятся
        /// со здешними.
        /// </summary>
        public static ArchiveReadResult ReadProfileListing(string file)
        {
            var report = new ArchiveReadResult();
            ArchiveContents manifest = ReadManifest(file);
            if (manifest.Problem != null)
            {
                report.Problem = manifest.Problem;
                return report;
            }

            // Items with null Bytes were refused by GuardAdjust, so the listing shows only what
            // ImportProfile would try to write. Entries rejected by Target never become items at
            // all.
            report.Files = manifest.Items
                .Where(item => item.Bytes != null)
                .Select(item => item.Entry)
                .OrderBy(item => item, StringComparer.OrdinalIgnoreCase)
                .ToList();
            // GuardAdjust reads local files for comparison, but nothing is written on this path.
            report.Addresses = manifest.Notes;
            return report;
        }

        /// <summary>
        /// Раскладывает файлы архива по рабочей папке. Каждый файл сначала пишется во
        /// временный, а затем заменяет прежний целиком.
        /// </summary>
        public static OperationResult ImportProfile(string file)
        {
            var report = new OperationResult();
            // The archive is parsed again instead of reusing a preview, so decisions reflect the
            // local files as they are at import time.
            ArchiveContents manifest = ReadManifest(file);
            if (manifest.Problem != null)
            {
                report.Problem = manifest.Problem;
                return report;
            }

            try
            {
                Directory.CreateDirectory(Root);
            }
            catch (Exception ex)
            {
                DiagnosticLog.A(Messages.Hp() + Detail(ex));
                report.Problem = Messages.HQ();
                return report;
            }

            // Items are processed in archive order. If two entries resolve to the same Target,
            // both are written and the later one ends up on disk.
            foreach (ArchiveItem item in manifest.Items)
            {
                if (item.Bytes == null)
                {
                    report.Skipped++;
                    continue;
                }

                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(item.Target));
                    string tmp = item.Target + Messages.Hq();
                    try
                    {
                        // The bytes written are the ones GuardAdjust returned, which may be
                        // rewritten XML rather than the raw entry.
                        File.WriteAllBytes(tmp, item.Bytes);
                        if (File.Exists(item.Target)) File.Replace(tmp, item.Target, null, true);
                        else File.Move(tmp, item.Target);
                    }
                    finally
                    {
                        try
                        {
                            // After a successful Replace or Move the temporary file no longer
                            // exists, so this only removes leftovers of a failed write. Its own
                            // errors are swallowed so they cannot replace the original exception.
                            if (File.Exists(tmp)) File.Delete(tmp);
                        }
                        catch
                        {
                        }
                    }

                    report.Files++;
                }
                catch (Exception ex)
                {
                    DiagnosticLog.A(Messages.HR() + item.Entry + Messages.Hr() + Detail(ex));
                    // A failure on one file is logged and counted as skipped, and the loop
                    // continues with the remaining items.
                    report.Skipped++;
                }
            }

            if (report.Files == 0)
            {
                // This Problem is set only when nothing was written. One message covers refused or
                // failed items; the other covers an archive with no acceptable entries.
                report.Problem = report.Skipped > 0 ? Messages.Hs() : Messages.HS();
            }

            return report;
        }

        /// <summary>
        /// Разобранный архив: предпросмотр и импорт идут по одному и тому же разбору.
        /// </summary>
        private sealed class ArchiveContents
        {
            /// <summary>
            /// When Problem is set, callers ignore Items and Notes, which may be partly filled if
            /// reading stopped midway.
            /// </summary>
            public string Problem;
            public List<ArchiveItem> Items = new List<ArchiveItem>();
            public List<string> Notes = new List<string>();
        }

        private sealed class ArchiveItem
        {
            /// <summary>
            /// The archive's own entry name, used in the preview listing and in log messages.
            /// </summary>
            public string Entry;
            public string Target;
            /// <summary>
            /// Null marks an entry that GuardAdjust refused to let be written.
            /// </summary>
            public byte[] Bytes;
        }

        /// <summary>Отчет предпросмотра: что будет перенесено и что помешало прочитать архив.</summary>
        public sealed class ArchiveReadResult
        {
            public string Problem;
            /// <summary>Имена записей, которые будут перенесены.</summary>
            public List<string> Files = new List<string>();
            /// <summary>Замечания об адресах, которые в архиве расходятся со здешними.</summary>
            public List<string> Addresses = new List<string>();
        }

        /// <summary>
        /// Matches selects files by normalised entry name. Addresses keys are local names of direct
        /// children of the root element. KeepLocal lists root children that are always forced back
        /// to the local value.
        /// </summary>
        private sealed class GuardRule
        {
            public Func<string, bool> Matches;
            public string Title;
            public string KeepLocalNote;
            public Dictionary<string, AddressRule> Addresses = new Dictionary<string, AddressRule>(StringComparer.Ordinal);
            public string[] KeepLocal = new string[0];
        }

        private sealed class AddressRule
        {
            public string Label;
            /// <summary>
            /// Expected value when this machine has no file or no such element.
            /// </summary>
            public string Default;
            /// <summary>
            /// When set, a differing value that lacks the Messages.Hy() prefix is replaced by the
            /// expected value instead of being kept.
            /// </summary>
            public bool HttpsOnly;
        }

        private static ArchiveContents ReadManifest(string file)
        {
            var report = new ArchiveContents();

            try
            {
                using (ZipArchive zip = ZipFile.OpenRead(file))
                {
                    // Without the marker, the archive is rejected before any entry is examined.
                    if (zip.GetEntry(MarkerName) == null)
                    {
                        report.Problem = Messages.HT();
                        return report;
                    }

                    foreach (ZipArchiveEntry entry in zip.Entries)
                    {
                        // Entries rejected by Target leave no trace: they appear neither in the
                        // listing nor among the skipped items.
                        string target = Target(entry.FullName);
                        if (target == null) continue;

                        var item = new ArchiveItem { Entry = entry.FullName, Target = target };
                        byte[] bytes;
                        using (Stream stream = entry.Open())
                        using (var buffer = new MemoryStream())
                        {
                            // The whole entry is buffered in memory, because GuardAdjust needs the
                            // complete text.
                            stream.CopyTo(buffer);
                            bytes = buffer.ToArray();
                        }

                        item.Bytes = GuardAdjust(entry.FullName, target, bytes, report.Notes);
                        report.Items.Add(item);
                    }
                }
            }
            catch (InvalidDataException ex)
            {
                // A damaged or non-ZIP file lands here and gets the same user message as an
                // unexpected error below.
                DiagnosticLog.A(Messages.Ht() + Detail(ex));
                report.Problem = Messages.HU();
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                // Read or permission failures get their own message, which sets them apart from a
                // bad archive.
                DiagnosticLog.A(Messages.Hu() + Detail(ex));
                report.Problem = Messages.HV();
            }
            catch (Exception ex)
            {
                DiagnosticLog.A("Profile: не удалось разобрать архив: " + Detail(ex));
                report.Problem = Messages.HU();
            }

            return report;
        }

        /// <summary>
        /// Сверяет адреса и локальные пути в файле настроек из архива со здешними:
        /// неподходящие заменяются, о расхождениях пишется замечание. <c>null</c> —
        /// файл записывать нельзя.
        /// </summary>
        private static byte[] GuardAdjust(string entry, string target, byte[] bytes, List<string> notes)
        {
            // Normalising the name lets guard rules test plain '/' paths with no leading slash.
            string name = entry.Replace('\\', '/').TrimStart('/');
            GuardRule guard = Guards.FirstOrDefault(item => item.Matches(name));
            // Non-XML files pass through unchanged, even when a guard rule matches their name.
            if (!target.EndsWith(".xml", StringComparison.OrdinalIgnoreCase)) return bytes;

            XDocument incoming;
            // An entry that does not parse as XML is refused, not copied as is.
            try { incoming = Read(Text(bytes)); }
            catch (Exception ex)
            {
                DiagnosticLog.A(Messages.Hw() + entry + Messages.HX() + Detail(ex));
                return null;
            }

            // Если файла на этом компьютере еще нет, адреса сверяются со значениями по умолчанию.
            XDocument current = null;
            if (File.Exists(target))
            {
                // If the local file exists but cannot be read, the entry is refused because there
                // is nothing to compare it with. A local file that is not valid XML is treated as
                // missing, so defaults apply.
                try { current = Read(File.ReadAllText(target)); }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    DiagnosticLog.A(Messages.Hx() + entry + Messages.HY() + Detail(ex));
                    return null;
                }
                catch (Exception) { current = null; }
            }

            // actual means the incoming document was edited and must be serialised again. foreign
            // means some address differs and was kept, which makes every secret leaf below be
            // cleared.
            var actual = false;
            var foreign = false;
            if (guard != null && incoming.Root != null)
            {
                foreach (KeyValuePair<string, AddressRule> rule in guard.Addresses)
                {
                    XElement element = Under(incoming.Root, rule.Key);
                    if (element == null) continue;

                    // The comparison is made against the local value, or the rule Default when it
                    // is missing, trimmed and ignoring case. For example, an archive value "Host1
                    // " against a local "host1" is equal, and no note is made.
                    string saved = current?.Root != null ? Under(current.Root, rule.Key)?.Value : null;
                    string value = (element.Value ?? string.Empty).Trim();
                    string expected = (saved ?? rule.Value.Default ?? string.Empty).Trim();
                    if (string.Equals(value, expected, StringComparison.OrdinalIgnoreCase)) continue;

                    if (rule.Value.HttpsOnly && value.Length > 0 && !value.StartsWith(Messages.Hy(), StringComparison.OrdinalIgnoreCase))
                    {
                        notes.Add(guard.Title + ": " + rule.Value.Label + Messages.ac() + value + Messages.HZ() + Shown(expected) + Messages.g());
                        // The disallowed value is overwritten, so this address does not set
                        // foreign.
                        element.Value = expected;
                        actual = true;
                    }
                    else
                    {
                        // This value is kept as it came in the archive; only a note is recorded.
                        notes.Add(guard.Title + Messages.fN() + rule.Value.Label + ": " + Shown(value) + Messages.Hz() + Shown(expected) + Messages.g());
                        foreign = true;
                    }
                }

                foreach (string keepName in guard.KeepLocal)
                {
                    XElement keep = Under(incoming.Root, keepName);
                    if (keep == null) continue;

                    string saved = current?.Root != null ? Under(current.Root, keepName)?.Value : null;
                    // A missing or empty local value falls back to Messages.eI().
                    string expected = string.IsNullOrEmpty(saved) ? Messages.eI() : saved;
                    if (string.Equals(keep.Value, expected, StringComparison.OrdinalIgnoreCase)) continue;

                    // When the incoming value equals Messages.eF(), the rule's note is added once
                    // per notes list, even if several files match.
                    if (string.Equals(keep.Value, Messages.eF(), StringComparison.OrdinalIgnoreCase)
                        && !string.IsNullOrEmpty(guard.KeepLocalNote) && !notes.Contains(guard.KeepLocalNote))
                    {
                        notes.Add(guard.KeepLocalNote);
                    }

                    // The incoming value is always overwritten whenever it differs from the
                    // expected one, whether or not a note was added.
                    keep.Value = expected;
                    actual = true;
                }
            }

            // Секретные значения из архива не принимаются: остаются здешние, а если в архиве
            // чужой адрес, поле очищается, чтобы здешний ключ не ушел на другой сервер.
            Dictionary<string, string> saveSignatures = current?.Root != null ? Signatures(current.Root) : new Dictionary<string, string>();
            // This becomes true only when secrets are being cleared because of a foreign address
            // and this machine actually held a value at that path.
            var trustPinFound = false;
            // Every secret-named leaf in the incoming file is overwritten. For example, if the
            // local value at path P is "k" and the archive has "x", the result is "k", or "" when
            // an address is foreign. A path with no local counterpart always becomes "".
            foreach (KeyValuePair<string, XElement> leaf in Leaves(incoming.Root))
            {
                string fingerprint;
                saveSignatures.TryGetValue(leaf.Key, out fingerprint);

                var expected = foreign ? string.Empty : fingerprint ?? string.Empty;

                if (foreign && !string.IsNullOrEmpty(fingerprint))
                {
                    trustPinFound = true;
                }

                // Ordinal comparison here means only a real difference marks the document as
                // changed.
                if (!string.Equals(leaf.Value.Value, expected, StringComparison.Ordinal))
                {
                    leaf.Value.Value = expected;
                    actual = true;
                }
            }

            if (trustPinFound && guard != null)
            {
                notes.Add(guard.Title + Messages.hA());
            }

            // Unchanged documents return the original bytes, which keeps the archive file's
            // formatting and encoding intact.
            if (!actual) return bytes;

            return Save(incoming);
        }

        /// <summary>Пустое значение показывается в отчете заметной подстановкой.</summary>
        private static string Shown(string value)
        {
            // Whitespace-only values are also replaced by the placeholder.
            return string.IsNullOrWhiteSpace(value) ? Messages.ha() : value;
        }

        /// <summary>Первый ребенок с таким именем: путь к записи не зависит от пространства имен.</summary>
        private static XElement Under(XElement parent, string name)
        {
            // Looks only at direct children, and compares local names, so namespace prefixes do
            // not matter.
            return parent.Elements().FirstOrDefault(item => item.Name.LocalName == name);
        }

        /// <summary>
        /// Листья, имена которых похожи на секреты, по их путям в документе.
        /// </summary>
        private static Dictionary<string, XElement> Leaves(XElement parent)
        {
            // Keys come from ElementPath, so same-named leaves in different places stay distinct.
            // Only elements without child elements count; the root itself is included when it has
            // none.
            var result = new Dictionary<string, XElement>(StringComparer.Ordinal);
            if (parent == null) return result;

            foreach (XElement element in parent.DescendantsAndSelf())
            {
                // The name is tested against Secret by local name only; the element's text is
                // never inspected.
                if (element.HasElements || !Secret.IsMatch(element.Name.LocalName)) continue;
                result[ElementPath(element)] = element;
            }

            return result;
        }

        /// <summary>
        /// Captures the text values of the local file's secret leaves, keyed by path, so they can
        /// be looked up against the incoming document.
        /// </summary>
        private static Dictionary<string, string> Signatures(XElement parent)
        {
            return Leaves(parent).ToDictionary(item => item.Key, item => item.Value.Value, StringComparer.Ordinal);
        }

        /// <summary>
        /// Walks from the element up to the root, recording each local name with its index among
        /// earlier siblings of the same full name. For example, the third Key element under the
        /// root gets index 2 and the root gets 0.
        /// </summary>
        private static string ElementPath(XElement element)
        {
            var parts = new List<string>();
            while (element != null)
            {
                var position = element.Parent == null ? 0 : element.ElementsBeforeSelf().Count(item => item.Name == element.Name);
                parts.Add(element.Name.LocalName + Messages.hB() + position + Messages.hb());
                element = element.Parent;
            }

            // The walk collects parts from the leaf upward, so reversing puts the root first.
            parts.Reverse();
            return string.Join("/", parts);
        }

        /// <summary>
        /// DTD запрещен, а внешние ресурсы не загружаются: архив может прийти от кого угодно.
        /// </summary>
        private static XDocument Read(string text)
        {
            // A document containing a DTD throws here, and GuardAdjust then refuses the entry.
            var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
            using (var reader = XmlReader.Create(new StringReader(text ?? string.Empty), settings))
            {
                // Пробелы сохраняются, чтобы после переноса файл отличался от исходного
                // только замененными значениями.
                return XDocument.Load(reader, LoadOptions.PreserveWhitespace);
            }
        }

        private static string Text(byte[] bytes)
        {
            // A byte order mark, if present, selects the encoding; otherwise the bytes are decoded
            // as UTF-8.
            using (var stream = new StreamReader(new MemoryStream(bytes ?? new byte[0]), Encoding.UTF8, true))
            {
                return stream.ReadToEnd();
            }
        }

        /// <summary>Объявление XML пишется, только если оно было в исходном документе.</summary>
        private static byte[] Save(XDocument document)
        {
            // Output is UTF-8 without a BOM, and the declaration is written only when the parsed
            // document had one.
            var settings = new XmlWriterSettings { Encoding = new UTF8Encoding(false), OmitXmlDeclaration = document.Declaration == null };
            using (var stream = new MemoryStream())
            {
                using (XmlWriter writer = XmlWriter.Create(stream, settings))
                {
                    document.Save(writer);
                }

                return stream.ToArray();
            }
        }

        private static string Detail(Exception ex)
        {
            // The log line gets the exception type and message only, with no stack trace.
            return ex.GetType().Name + ": " + ex.Message;
        }
    }
}

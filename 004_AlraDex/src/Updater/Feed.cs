using System;
using System.IO;
using System.Net.Http;
using System.Threading;

namespace AlraDex.Updater
{
    /// <summary>
    /// Источник обновлений: манифест и файлы по http(s) или в папке
    /// (локальной либо сетевой).
    /// </summary>
    internal static class Feed
    {
        /// <summary>
        /// Appended by ManifestOf to a folder, or to a URL that does not end in .json, to form the
        /// manifest location.
        /// </summary>
        public const string ManifestName = "manifest.json";

        // Предел для файла, размер которого в манифесте не указан: 500 МБ.
        internal const long MaxUnknownSize = 500L * 1024 * 1024;

        /// <summary>
        /// Адрес для журнала и сообщений: без userinfo, query и фрагмента.
        /// </summary>
        public static string SafeUrl(string address)
        {
            // Null becomes an empty string and empty stays empty, so callers can concatenate the
            // result directly.
            if (string.IsNullOrEmpty(address)) return address ?? string.Empty;
            string a = address.Trim();
            // UNC «\\host\share\…» и локальный путь «C:\…» — не URL,
            // возвращаются как есть.
            if (a.StartsWith("\\\\", StringComparison.Ordinal) ||
                (a.Length > 1 && a[1] == ':' && char.IsLetter(a[0]))) return a;
            // The authority starts after "://" when present; without a scheme it starts at index
            // 0, so "user:pw@host/x" still loses its userinfo.
            int structure = a.IndexOf("://", StringComparison.Ordinal);
            int from = structure >= 0 ? structure + 3 : 0;
            // The authority ends at the first path, query or fragment delimiter after the scheme,
            // or at the end of the string.
            int boundary = a.IndexOfAny(new[] { '/', '\\', '?', '#' }, from);
            if (boundary < 0) boundary = a.Length;
            // userinfo убирается только из авторитета: «@» может легально
            // стоять в пути.
            int at = boundary > from ? a.LastIndexOf('@', boundary - 1, boundary - from) : -1;
            if (at >= from) a = a.Substring(0, from) + a.Substring(at + 1);
            // Токен в query попал бы в журнал.
            int noise = a.IndexOfAny(new[] { '?', '#' });
            if (noise >= 0) a = a.Substring(0, noise);
            return a;
        }

        public static bool IsUrl(string source)
        {
            return !string.IsNullOrWhiteSpace(source)
                && (source.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                    || source.StartsWith("https://", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Вход — манифест или папка с ним.
        /// </summary>
        public static string ManifestOf(string source)
        {
            // Null, empty and whitespace-only input comes back unchanged.
            if (string.IsNullOrWhiteSpace(source)) return source;
            if (IsUrl(source))
                return source.EndsWith(".json", StringComparison.OrdinalIgnoreCase)
                    ? source
                    : source.TrimEnd('/') + "/" + ManifestName;
            // Only an existing directory gets the manifest name appended; a file path or a missing
            // path is returned trimmed but otherwise as given.
            string local = source.Trim().TrimEnd('"');
            try
            {
                // If Directory.Exists throws, the trimmed path is returned as if it were a file.
                if (Directory.Exists(local)) return Path.Combine(local, ManifestName);
            }
            catch { /* optional */ }
            return local;
        }

        /// <summary>
        /// Адрес файла из манифеста: для URL — на том же сервере, что и
        /// манифест, для папки — внутри неё.
        /// </summary>
        public static string Resolve(string manifest, string entry)
        {
            string error;
            // The error text is discarded; a null result alone signals that the entry was
            // rejected.
            return TryResolve(manifest, entry, out error);
        }

        /// <summary>
        /// Returns an absolute URL or full path, or null with a human-readable reason in error. The
        /// branch is chosen by the manifest's form, not the entry's.
        /// </summary>
        public static string TryResolve(string manifest, string entry, out string error)
        {
            error = null;
            if (string.IsNullOrWhiteSpace(entry))
            {
                error = "в манифесте нет адреса файла";
                return null;
            }
            entry = entry.Trim();

            if (IsUrl(manifest))
            {
                Uri v;
                Uri f;
                try
                {
                    v = new Uri(manifest);
                    f = new Uri(v, entry);
                }
                catch
                {
                    error = "адрес файла в манифесте не разобран";
                    return null;
                }

                // Файл берётся с того же сервера, порта и userinfo, что и
                // манифест; http допустим только для относительного пути
                // от http-манифеста.
                bool bareFile = !Uri.IsWellFormedUriString(entry, UriKind.Absolute)
                    && !entry.StartsWith("//", StringComparison.Ordinal)
                    && !entry.StartsWith("\\\\", StringComparison.Ordinal);
                if ((f.Scheme != Uri.UriSchemeHttps
                        && !(bareFile && f.Scheme == Uri.UriSchemeHttp
                            && v.Scheme == Uri.UriSchemeHttp))
                    || !string.Equals(f.Host, v.Host, StringComparison.OrdinalIgnoreCase)
                    || f.Port != v.Port
                    || f.UserInfo != v.UserInfo)
                {
                    // The entry goes through SafeUrl so credentials or query tokens in a rejected
                    // address do not reach the message.
                    error = "адрес файла в манифесте ведёт мимо источника обновлений ("
                        + SafeUrl(entry) + ")";
                    return null;
                }
                return f.ToString();
            }

            // Any exception from the path APIs below, such as invalid characters, becomes the same
            // "not parsed" error instead of propagating.
            try
            {
                // Абсолютные пути, UNC и двоеточие (альтернативные потоки
                // NTFS) не принимаются.
                if (IsUrl(entry) || entry.IndexOf(':') >= 0
                    || Path.IsPathRooted(entry)
                    || entry.StartsWith("\\\\", StringComparison.Ordinal)
                    || entry.StartsWith("//", StringComparison.Ordinal))
                {
                    error = "адрес файла в манифесте ведёт мимо папки обновлений ("
                        + SafeUrl(entry) + ")";
                    return null;
                }

                // The folder comes from the manifest path, so the manifest must be a path with a
                // directory part; a bare "manifest.json" gives an empty folder and is rejected.
                string folder = Path.GetDirectoryName(manifest);
                if (string.IsNullOrEmpty(folder))
                {
                    error = "не понять, в какой папке лежит манифест";
                    return null;
                }

                string root = Path.GetFullPath(folder).TrimEnd('\\', '/');
                string prefix = root + Path.DirectorySeparatorChar;
                string full = Path.GetFullPath(Path.Combine(folder, entry));
                if (!full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    error = "адрес файла в манифесте ведёт за пределы папки обновлений ("
                        + entry + ")";
                    return null;
                }
                return full;
            }
            catch
            {
                error = "адрес файла в манифесте не разобран";
                return null;
            }
        }

        /// <summary>
        /// Blocks on the async HTTP call for URLs and reads the file directly otherwise; errors
        /// from either side propagate to the caller.
        /// </summary>
        public static string ReadText(string source, HttpClient http)
        {
            return IsUrl(source) ? http.GetStringAsync(source).GetAwaiter().GetResult() : File.ReadAllText(source);
        }

        /// <summary>
        /// Default budget for a whole download, covering both waiting for headers and reading the
        /// body.
        /// </summary>
        internal static readonly TimeSpan FetchDeadline = TimeSpan.FromMinutes(30);

        // Лимит — заявленный размер файла; запасной предел — только когда
        // размер не указан.
        internal static long LimitFor(long expectedSize)
        {
            // Zero or negative sizes fall back to the fixed cap, so LimitFor(0) is 524288000 and
            // LimitFor(1234) is 1234. A declared size is thus also the exact ceiling.
            return expectedSize > 0 ? expectedSize : MaxUnknownSize;
        }

        // Скачивание с пределом размера и сроком: больше лимита не пишется
        // ни на диск, ни в память.
        public static void Fetch(string source, string target, HttpClient http, Action<long, long> onProgress = null)
        {
            // expectedSize 0 means this overload is always bounded by MaxUnknownSize.
            FetchLimited(source, target, http, onProgress, expectedSize: 0);
        }

        public static void FetchLimited(string source, string target, HttpClient http,
            Action<long, long> onProgress, long expectedSize)
        {
            FetchLimited(source, target, http, onProgress, expectedSize, FetchDeadline);
        }

        internal static void FetchLimited(string source, string target, HttpClient http,
            Action<long, long> onProgress, long expectedSize, TimeSpan deadline)
        {
            // A null or empty source is refused with InvalidDataException before any I/O.
            if (string.IsNullOrEmpty(source))
                throw new System.IO.InvalidDataException("адрес файла отвергнут");
            long limit = LimitFor(expectedSize);
            // Non-URL sources are copied with File.Copy, overwriting target; the deadline does not
            // apply to this branch.
            if (!IsUrl(source))
            {
                // Локальный файл: размер проверяется до копирования.
                long localSize = new System.IO.FileInfo(source).Length;
                // Checked before copying, so an oversized local file never reaches target.
                if (localSize > limit)
                    throw new System.IO.InvalidDataException(
                        "файл больше заявленного: " + localSize + " байт при пределе " + limit);
                System.IO.File.Copy(source, target, true);
                if (onProgress != null)
                {
                    // Progress is reported once, after the copy, with the copied length as both
                    // done and total.
                    long written = new System.IO.FileInfo(target).Length;
                    onProgress(written, written);
                }
                return;
            }

            // Один срок на отклик и на чтение потока.
            using (var cts = new CancellationTokenSource(deadline))
            {
                // Get returns once headers arrive, so the body is still unread and counts against
                // the same token. The registration below disposes the response when the deadline
                // fires, breaking off a synchronous Read that would otherwise keep blocking.
                using (var response = Get(http, source, cts, deadline))
                using (cts.Token.Register(() => { try { response.Dispose(); } catch { } }))
                {
                    // A non-success status throws before target is created.
                    response.EnsureSuccessStatusCode();
                    // -1 marks a missing Content-Length; it passes the limit test below and
                    // disables the completeness check at end of stream.
                    long total = response.Content.Headers.ContentLength ?? -1;
                    // A declared length above the limit is refused from the header alone, before
                    // any body bytes are read.
                    if (total > limit)
                        throw new System.IO.InvalidDataException(
                            "сервер обещает " + total + " байт при пределе " + limit);
                    using (var stream = response.Content.ReadAsStreamAsync().GetAwaiter().GetResult())
                    using (var file = System.IO.File.Create(target))
                    {
                        byte[] buffer = new byte[81920];
                        long done = 0;
                        while (true)
                        {
                            int read;
                            try { read = stream.Read(buffer, 0, buffer.Length); }
                            catch (Exception) when (cts.IsCancellationRequested) { throw TooLong(deadline); }
                            if (read <= 0)
                            {
                                // End of stream after cancellation is also a timeout, because a
                                // disposed stream may end instead of throwing.
                                if (cts.IsCancellationRequested) throw TooLong(deadline);
                                // Обрыв раньше заявленного размера — не готовый файл.
                                if (total > 0 && done != total)
                                    throw new System.IO.InvalidDataException(
                                        "скачано " + done + " байт из " + total);
                                break;
                            }
                            // Ответ без длины: предел проверяется по ходу,
                            // до записи на диск.
                            done += read;
                            // Counting happens before writing, so a chunk that crosses the limit
                            // is never written. With limit 1000, done 960 and a 100-byte read,
                            // done becomes 1060 and the throw comes before the write.
                            if (done > limit)
                                throw new System.IO.InvalidDataException(
                                    "скачано больше заявленного: больше " + limit + " байт");
                            // Checked again before each write so no chunk lands on disk after the
                            // deadline.
                            if (cts.IsCancellationRequested) throw TooLong(deadline);
                            file.Write(buffer, 0, read);
                            // total is -1 here when the server sent no length.
                            if (onProgress != null) onProgress(done, total);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Only cancellation from this call's own cts becomes TimeoutException. A cancellation not
        /// caused by cts, such as HttpClient's own Timeout, escapes the filter and propagates as
        /// is.
        /// </summary>
        private static HttpResponseMessage Get(HttpClient http, string source, CancellationTokenSource cts, TimeSpan deadline)
        {
            try
            {
                return http.GetAsync(source, HttpCompletionOption.ResponseHeadersRead, cts.Token).GetAwaiter().GetResult();
            }
            // Срок наступил — и наружу выходит осмысленное человеческое
            // сообщение, а не "send was canceled"
            catch (OperationCanceledException) when (cts.IsCancellationRequested) { throw TooLong(deadline); }
        }

        /// <summary>
        /// Whole minutes from one minute up, otherwise whole seconds: 30 minutes gives "30 мин", 90
        /// seconds gives "1 мин", and 45 seconds gives "45 с".
        /// </summary>
        private static TimeoutException TooLong(TimeSpan deadline)
        {
            return new TimeoutException("скачивание не уложилось в " +
                (deadline.TotalMinutes >= 1 ? ((int)deadline.TotalMinutes) + " мин" : ((int)deadline.TotalSeconds) + " с"));
        }
    }
}

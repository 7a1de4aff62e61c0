/*
 * Delivers queued telemetry events, one JSON object per line in a queue file under the user
 * profile, to the receiver URL in batches. TrySend checks the config and client, then
 * SendIfAllowed checks the URL scheme and the consent file, and a refusal deletes the queue
 * without sending it. Drain then loops for up to ten batches: ReadBatch takes whole lines from the
 * head of the queue, Post sends them, and TrimSent removes exactly those bytes if the head of the
 * file is unchanged. Any failed step ends the cycle and leaves the rest of the queue for the next
 * one. Exceptions are logged as warnings and swallowed.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;

namespace AlraDex.Updater
{
    /// <summary>
    /// Отправка очереди телеметрии на приёмник (<see cref="UpdaterConfig.Telemetry"/>).
    /// Здесь только доставка: POST NDJSON пакетами по расписанию демон-цикла. Сервер (если присланы
    /// только https или loopback http), согласие + отказ «в один клик» в «Личном кабинете» (файл
    /// <c>telemetry.json</c> в этом же профиле), очередь
    /// в профиле пользователя, а ничего не зашито в образ — всё решает то, что есть на машине.
    /// </summary>
    /// <remarks>
    /// Сбои глушатся: статистика никогда не мешает работе установщика. Очередь — один файл, куда
    /// дописываются строки, демон отрезает отправленное (<see cref="TrimSent"/>);
    /// сеть — с таймаутом, успехом считается ответ 200 OK без переадресации.
    /// </remarks>
    internal static class Telemetry
    {
        /// <summary>Не больше стольких событий в одном пакете.</summary>
        internal const int MaxBatchEvents = 200;
        /// <summary>Предел размера пакета в байтах (одно событие уходит всегда).</summary>
        internal const int MaxBatchBytes = 65536;
        /// <summary>Сколько пакетов за один цикл демона.</summary>
        internal const int MaxBatchesPerCycle = 10;
        /// <summary>Сколько байт очереди читается за раз.</summary>
        private const int ReadCap = 1048576;

        /// <summary>Очередь неотправленных событий; после успешной доставки они уходят из этого файла.</summary>
        internal static string QueueFile
        {
            get { return System.IO.Path.Combine(ProfileRoot, "telemetry", "queue.ndjson"); }
        }
        /// <summary>Согласие и отказ в «Личном кабинете», файл telemetry.json.</summary>
        internal static string ConsentFile
        {
            get { return System.IO.Path.Combine(ProfileRoot, "telemetry.json"); }
        }
        /// <summary>Каталог профиля: переопределение ALRADEX_PROFILE_DIR, иначе как у расширения (config.js).</summary>
        private static string ProfileRoot
        {
            get
            {
                // The override is used only when it is non-empty after trimming and is a rooted
                // path. A relative value falls back to ApplicationData\AlraDex.
                var over = (Environment.GetEnvironmentVariable("ALRADEX_PROFILE_DIR") ?? string.Empty).Trim();
                if (over.Length > 0 && Path.IsPathRooted(over)) return over;
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AlraDex");
            }
        }

        /// <summary>Нет файла — учёт разрешён; отказ — только явный выбор с выключенным учётом.</summary>
        internal static Consent ReadConsent(string consentPath)
        {
            string text;
            try
            {
                // A missing file counts as consent. Any exception while checking for or reading
                // the file gives Unreadable, which skips the cycle and keeps the queue.
                if (!File.Exists(consentPath)) return Consent.Allowed;
                text = File.ReadAllText(consentPath);
            }
            catch
            {
                return Consent.Unreadable;
            }
            // The text is matched with regexes rather than parsed as JSON. It counts as a refusal
            // only when "chosen": true is present and "enabled": true is absent. For example,
            // {"chosen":true,"enabled":false} is Refused, but {"enabled":false} alone is Allowed.
            bool chosen = Regex.IsMatch(text, "\"chosen\"\\s*:\\s*true");
            bool enabled = Regex.IsMatch(text, "\"enabled\"\\s*:\\s*true");
            if (!chosen || enabled) return Consent.Allowed;
            return Consent.Refused;
        }

        /// <summary>Только https или http на loopback.</summary>
        internal static bool UrlAllowed(string url)
        {
            Uri uri;
            if (!Uri.TryCreate((url ?? string.Empty).Trim(), UriKind.Absolute, out uri)) return false;
            if (uri.Scheme == Uri.UriSchemeHttps) return true;
            return uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback;
        }

        private static string UserAgent
        {
            get
            {
                var version = Assembly.GetExecutingAssembly().GetName().Version;
                return "AlraDex.Updater/" + (version != null ? version.ToString(3) : "0.0.0");
            }
        }

        public static void TrySend(UpdaterConfig cfg, HttpClient http)
        {
            try
            {
                // A missing config or client, or an empty Telemetry setting, turns sending off
                // without logging anything.
                if (cfg == null || http == null) return;
                var url = (cfg.Telemetry ?? string.Empty).Trim();
                if (url.Length == 0) return;
                SendIfAllowed(QueueFile, ConsentFile, url, http);
            }
            catch (Exception ex)
            {
                // The inner try keeps a failure in logging itself from escaping to the daemon
                // loop.
                try { Log.Warn("статистика: " + ex.Message); } catch { }
            }
        }

        internal static void SendIfAllowed(string queuePath, string consentPath, string url, HttpClient http)
        {
            try
            {
                // The URL is checked before consent, so a disallowed address leaves the queue
                // untouched even when consent is refused.
                if (!UrlAllowed(url))
                {
                    Log.Warn("статистика: адрес приёмника не https (" + Feed.SafeUrl(url) + "), отправка выключена");
                    return;
                }
                switch (ReadConsent(consentPath))
                {
                    case Consent.Refused:
                        // On refusal the queue is erased without being sent, and later cycles find
                        // no file to drain.
                        if (File.Exists(queuePath))
                        {
                            File.Delete(queuePath);
                            Log.Info("статистика: учёт выключен в «Личном кабинете», очередь стёрта без отправки");
                        }
                        return;
                    // If consent can't be read, the queue is neither sent nor deleted.
                    case Consent.Unreadable:
                        return;
                }
                Drain(queuePath, url, http);
            }
            catch (Exception ex)
            {
                try { Log.Warn("статистика: " + ex.Message); } catch { }
            }
        }

        internal static void Drain(string queuePath, string url, HttpClient http)
        {
            try
            {
                // The URL is checked again because Drain is internal and can be called without
                // going through SendIfAllowed.
                if (string.IsNullOrWhiteSpace(url) || !UrlAllowed(url) || !File.Exists(queuePath)) return;
                for (int batchNo = 0; batchNo < MaxBatchesPerCycle; batchNo++)
                {
                    int events;
                    var batch = ReadBatch(queuePath, out events);
                    if (batch == null || batch.Length == 0 || events == 0) return;
                    // A rejected post leaves the batch at the head of the queue, so the same bytes
                    // are sent again in the next cycle.
                    if (!Post(url, batch, http))
                    {
                        Log.Info("статистика: пакет не принят (" + events.ToString() + " соб.), повторим в следующем цикле");
                        return;
                    }
                    // If trimming fails after a successful post, the same events stay at the head
                    // and are sent again in the next cycle.
                    if (!TrimSent(queuePath, batch))
                    {
                        Log.Info("статистика: отправлено " + events.ToString() + " соб., обрезка отложена: файл занят или сменился");
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                try { Log.Warn("статистика: " + ex.Message); } catch { }
            }
        }

        /// <summary>Начало очереди целыми строками: не больше <see cref="MaxBatchEvents"/> событий и <see cref="MaxBatchBytes"/> байт.</summary>
        private static byte[] ReadBatch(string queuePath, out int events)
        {
            events = 0;
            byte[] buffer;
            // FileShare.ReadWrite lets writers keep appending lines while the batch is read.
            using (var stream = new FileStream(queuePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                // At most ReadCap (1 MiB) of the queue is read, and the batch is later cut far
                // shorter than that.
                int length = (int)Math.Min(stream.Length, (long)ReadCap);
                buffer = new byte[length];
                ReadExactly(stream, buffer, length);
            }
            int end = 0;
            // end always points just past the last accepted newline, so trailing bytes without a
            // newline (a line still being written) are never sent.
            for (int i = 0; i < buffer.Length; i++)
            {
                if (buffer[i] != (byte)'\n') continue;
                int next = i + 1;
                // A newline directly at end is a blank line. It goes into the batch, and is
                // trimmed with it, but is not counted as an event.
                if (i == end)
                {
                    end = next;   // пустая строка
                    continue;
                }
                // The size limit compares the offset after this line, so the first event is always
                // taken. For example, with 40 000-byte lines the first ends at 40 001 and is
                // taken; the second ends at 80 002, which is over 65 536 with one event already
                // taken, so the loop stops.
                if (events >= MaxBatchEvents || (next > MaxBatchBytes && events > 0)) break;
                events++;
                end = next;
            }
            if (end == 0) return null;
            // When the accepted lines fill the whole buffer, it is returned without being copied.
            if (end == buffer.Length) return buffer;
            var batch = new byte[end];
            Buffer.BlockCopy(buffer, 0, batch, 0, end);
            return batch;
        }

        private static bool Post(string url, byte[] body, HttpClient http)
        {
            try
            {
                using (var request = new HttpRequestMessage(HttpMethod.Post, url))
                {
                    // The URI is captured so it can be compared with the final request URI after
                    // the send. If the handler followed a redirect, the two differ and the post
                    // counts as not accepted.
                    var target = new Uri(request.RequestUri.AbsoluteUri);
                    request.Content = new ByteArrayContent(body);
                    request.Content.Headers.TryAddWithoutValidation("Content-Type", "application/x-ndjson; charset=utf-8");
                    request.Headers.TryAddWithoutValidation("User-Agent", UserAgent);
                    // On timeout the token cancels SendAsync, which throws; the catch below turns
                    // that into false.
                    using (var cts = new CancellationTokenSource(RequestTimeout))
                    using (var response = http.SendAsync(request, cts.Token).GetAwaiter().GetResult())
                    {
                        var landed = response.RequestMessage?.RequestUri;
                        if (landed != null && landed.AbsoluteUri != target.AbsoluteUri) return false;   // переадресация
                        // Only 200 counts as delivered, so 202 or 204 leaves the batch queued.
                        return response.StatusCode == HttpStatusCode.OK;
                    }
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>Отрезает отправленное начало очереди, если оно не изменилось.</summary>
        private static bool TrimSent(string queuePath, byte[] sent)
        {
            for (int attempt = 0; attempt < 5; attempt++)
            {
                try
                {
                    // FileShare.None blocks appends between the comparison and the rewrite. If the
                    // file is busy, the IOException leads to a 50 ms pause and another attempt,
                    // five attempts in all.
                    using (var stream = new FileStream(queuePath, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                    {
                        // A queue shorter than the sent batch has been replaced or truncated, so
                        // nothing is cut.
                        if (stream.Length < sent.Length) return false;
                        var head = new byte[sent.Length];
                        ReadExactly(stream, head, sent.Length);
                        for (int i = 0; i < sent.Length; i++)
                        {
                            // Any byte that differs means the head was rewritten after ReadBatch,
                            // so the bytes sent no longer match and the file is left alone.
                            if (head[i] != sent[i]) return false;
                        }
                        // The remainder includes lines appended since the read. For example, a
                        // 1000-byte file with 300 bytes sent has its last 700 bytes moved to
                        // offset 0 and is truncated to 700.
                        var rest = new byte[stream.Length - sent.Length];
                        ReadExactly(stream, rest, rest.Length);
                        stream.Position = 0;
                        stream.Write(rest, 0, rest.Length);
                        stream.SetLength(rest.Length);
                        return true;
                    }
                }
                catch (IOException)
                {
                    Thread.Sleep(50);
                }
                catch (UnauthorizedAccessException)
                {
                    // A denied access is not retried.
                    return false;
                }
            }
            return false;
        }

        private static void ReadExactly(Stream stream, byte[] buffer, int count)
        {
            int offset = 0;
            // Stream.Read may return fewer bytes than asked, so it loops. The EndOfStreamException
            // it throws is an IOException, so inside TrimSent it is retried.
            while (offset < count)
            {
                int read = stream.Read(buffer, offset, count - offset);
                if (read <= 0) throw new EndOfStreamException("файл очереди короче ожидаемого");
                offset += read;
            }
        }

        private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(10);

        /// <summary>
        /// The three outcomes of ReadConsent that SendIfAllowed acts on.
        /// </summary>
        internal enum Consent
        {
            Allowed = 0,
            Refused = 1,
            Unreadable = 2,
        }
    }
}

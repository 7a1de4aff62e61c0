/*
 * Parses update-manifest JSON text with regular expressions into a Manifest holding the top-level
 * release fields, an optional updater entry, one archive entry per year and a capped list of
 * release changes, then checks its v2 signature. Parse first reads and cuts out the "updater"
 * object and the "changes" array, so their keys cannot be taken for top-level fields, and then
 * reads the remaining keys through Str. Every regex uses MatchTimeout, and a timeout becomes a
 * null result with an error text. VerifySignature rebuilds the signed payload from the fields
 * Parse filled, so it needs a parsed instance.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

using AlraDex.Licensing;

namespace AlraDex.Updater
{
    internal sealed class Manifest
    {
        /// <summary>
        /// One download per year key: URL, lowercased SHA-256 text and byte size, where Size stays
        /// 0 if "size" is missing or does not parse.
        /// </summary>
        internal sealed class Entry
        {
            public string Url = string.Empty;
            public string Sha256 = string.Empty;
            public long Size;
        }

        /// <summary>
        /// Same data as Entry plus the updater's own version; Parse creates it only when the
        /// "updater" object has a non-empty url.
        /// </summary>
        internal sealed class UpdaterEntry
        {
            public string Url = string.Empty;
            public string Sha256 = string.Empty;
            public long Size;
            public string Version = string.Empty;
        }

        public string Version = string.Empty;
        /// <summary>
        /// Kept as "stable" when the manifest has no "channel" string or an empty one.
        /// </summary>
        public string Channel = "stable";
        public string ReleasedAt = string.Empty;
        public string NotesUrl = string.Empty;
        public string Notes = string.Empty;
        // Правки с прошлого выпуска, до 20 записей.
        public List<ReleaseChanges> Changes = new List<ReleaseChanges>();
        /// <summary>
        /// Signature is only used to choose the error text in VerifySignature; SignatureV2 is what
        /// gets verified.
        /// </summary>
        public string Signature = string.Empty;
        public string SignatureV2 = string.Empty;
        public string MinUpdaterVersion = string.Empty;
        /// <summary>
        /// Keys are the four-digit year strings the year pattern matched; a repeated year keeps its
        /// last match.
        /// </summary>
        public Dictionary<string, Entry> ByYear = new Dictionary<string, Entry>();
        public UpdaterEntry Updater;

        /// <summary>
        /// Group 1 captures the array body only when every element is a flat object without nested
        /// braces, e.g. [{"release":"1.2","items":["a"]}] yields {"release":"1.2","items":["a"]}; a
        /// nested object makes the match fail and Changes stays empty.
        /// </summary>
        internal const string ChangesPattern = "\"changes\"\\s*:\\s*\\[((?:\\s*\\{[^{}]*\\}(?:\\s*,)?)*)\\s*\\]";

        // Разбор манифеста регулярками. При сбое null и текст ошибки в error.
        internal const int MaxReleases = 20;
        internal const int MaxItems = 20;
        internal const int MaxItemLength = 160;
        internal const string NotesHost = "alradex.cloud";

        /// <summary>
        /// Passed to every regex call here; exceeding it throws RegexMatchTimeoutException, which
        /// Parse turns into a failure.
        /// </summary>
        internal static readonly TimeSpan MatchTimeout = TimeSpan.FromSeconds(2);

        /// <summary>
        /// Returns null with error set when the version is missing, a regex times out or anything
        /// throws; on success error stays null.
        /// </summary>
        public static Manifest Parse(string json, out string error)
        {
            error = null;
            try
            {
                Manifest m = new Manifest();
                string body = json;

                // The lazy .*?\} stops at the first closing brace, so the captured updater body is
                // the text up to that brace.
                Match upd = Regex.Match(body, "\"updater\"\\s*:\\s*\\{(.*?)\\}", RegexOptions.Singleline, MatchTimeout);
                if (upd.Success)
                {
                    string u = upd.Groups[1].Value;
                    string url = Str(u, "url");
                    if (url.Length > 0)
                    {
                        long usize = 0;
                        Match um = Regex.Match(u, "\"size\"\\s*:\\s*(\\d+)", RegexOptions.None, MatchTimeout);
                        // NumberStyles.None accepts digits only; a value that overflows long
                        // leaves usize at 0.
                        if (um.Success) long.TryParse(um.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out usize);
                        // Sha256 is lowercased here, and this lowercased form is what
                        // VerifySignature puts into the payload.
                        m.Updater = new Manifest.UpdaterEntry
                        {
                            Url = url,
                            Sha256 = Str(u, "sha256").ToLowerInvariant(),
                            Size = usize,
                            Version = Str(u, "version")
                        };
                    }
                    // Вычищаем этот кусок, иначе его "version" перебьёт версию
                    // манифеста в разборе ниже.
                    body = body.Remove(upd.Index, upd.Length);
                }

                // Правки разбираем и вычищаем до остальных ключей, чтобы их текст
                // не попал в поиск верхних полей.
                Match ch = Regex.Match(body, ChangesPattern, RegexOptions.Singleline, MatchTimeout);
                // Without a match m.Changes keeps its empty list.
                if (ch.Success)
                {
                    m.Changes = ParseChanges(ch.Groups[1].Value);
                    body = body.Remove(ch.Index, ch.Length);
                }

                m.Version = Str(body, "version");
                m.ReleasedAt = Str(body, "releasedAt");
                string rawNotes = Str(body, "notesUrl");
                // A link that fails SafeNotesUrl is stored as an empty string.
                m.NotesUrl = SafeNotesUrl(rawNotes);
                m.Notes = OneLine(Str(body, "notes"));
                if (m.Notes.Length > 300) m.Notes = m.Notes.Substring(0, 300);
                m.Signature = Str(body, "signature");
                m.SignatureV2 = Str(body, "signatureV2");
                m.MinUpdaterVersion = Str(body, "minUpdaterVersion");
                string ch2 = Str(body, "channel");
                if (!string.IsNullOrEmpty(ch2)) m.Channel = ch2;

                // Runs after the updater and changes sections are removed, so their objects cannot
                // be matched as year entries; an entry without url is skipped.
                foreach (Match em in Regex.Matches(body, "\"(20\\d\\d)\"\\s*:\\s*\\{(.*?)\\}", RegexOptions.Singleline, MatchTimeout))
                {
                    string year = em.Groups[1].Value;
                    string e = em.Groups[2].Value;
                    string url = Str(e, "url");
                    if (url.Length == 0) continue;
                    long size = 0;
                    Match sm = Regex.Match(e, "\"size\"\\s*:\\s*(\\d+)", RegexOptions.None, MatchTimeout);
                    if (sm.Success) long.TryParse(sm.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out size);
                    m.ByYear[year] = new Manifest.Entry { Url = url, Sha256 = Str(e, "sha256").ToLowerInvariant(), Size = size };
                }

                // The version is the only field whose absence fails the parse.
                if (string.IsNullOrEmpty(m.Version)) { error = "в манифесте нет версии"; return null; }
                return m;
            }
            catch (RegexMatchTimeoutException)
            {
                // Манифест приходит из сети и проверяется после разбора,
                // поэтому затянувшийся разбор считается отказом.
                error = "разбор не уложился в " + MatchTimeout.TotalSeconds.ToString() + " с, манифест считается битым";
                return null;
            }
            catch (Exception ex) { error = ex.Message; return null; }
        }

        // Разбираем массив "changes": каждый кусок - release + items. Кусок
        // без release или без items пропускаем. Больше 20 оставляем первые 20.
        private static List<ReleaseChanges> ParseChanges(string body)
        {
            // Example: {"release":"1.2","items":["a"," ","b"]} gives release 1.2 with items a and
            // b, since the blank item is dropped after trimming; a release left with no items is
            // not added.
            List<ReleaseChanges> list = new List<ReleaseChanges>();
            foreach (Match piece in Regex.Matches(body, "\\{([^{}]*)\\}", RegexOptions.None, MatchTimeout))
            {
                // Counts only releases actually added, so skipped pieces do not use up the limit.
                if (list.Count >= MaxReleases) break;
                string p = piece.Groups[1].Value;
                ReleaseChanges c = new ReleaseChanges { Version = Str(p, "release") };
                Match im = Regex.Match(p, "\"items\"\\s*:\\s*\\[([^\\]]*)\\]", RegexOptions.None, MatchTimeout);
                if (c.Version.Length == 0 || !im.Success) continue;
                foreach (Match it in Regex.Matches(im.Groups[1].Value, "\"([^\"]*)\"", RegexOptions.None, MatchTimeout))
                {
                    if (c.Items.Count >= MaxItems) break;
                    // Control characters become spaces before trimming; an item over MaxItemLength
                    // is cut to its first 160 characters.
                    string item = OneLine(it.Groups[1].Value).Trim();
                    if (item.Length == 0) continue;
                    if (item.Length > MaxItemLength) item = item.Substring(0, MaxItemLength);
                    c.Items.Add(item);
                }
                if (c.Items.Count > 0) list.Add(c);
            }
            return list;
        }

        // Ссылка на заметки подписью не закрыта, поэтому правило фиксированное:
        // https, без учётных данных и нестандартного порта, один из хостов
        // продукта. Любой сбой возвращает пустую строку.
        internal static string SafeNotesUrl(string url)
        {
            // Example: an https URL on NotesHost or one of its subdomains passes; http, an
            // explicit non-default port such as :8443, or user:pass@ returns empty.
            if (string.IsNullOrWhiteSpace(url)) return string.Empty;
            Uri uri;
            if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out uri)) return string.Empty;
            if (uri.Scheme != Uri.UriSchemeHttps) return string.Empty;
            if (uri.UserInfo.Length > 0 || uri.IsUnc || !uri.IsDefaultPort) return string.Empty;
            // IdnHost gives the ASCII (punycode) form of the host, so the comparisons below run on
            // ASCII text.
            string host = uri.IdnHost.ToLowerInvariant();
            // The leading dot in the suffix keeps hosts like "evil-alradex.cloud" from passing.
            if (host != NotesHost && !host.EndsWith(".alradex.cloud", StringComparison.Ordinal)) return string.Empty;
            // Returns the normalized AbsoluteUri rather than the raw input.
            return uri.AbsoluteUri;
        }

        // Текст одной строкой: управляющие символы становятся пробелами.
        internal static string OneLine(string text)
        {
            // Keeps the length unchanged, so later truncation counts the same characters; e.g.
            // "a\r\nb" becomes "a  b".
            if (string.IsNullOrEmpty(text)) return string.Empty;
            System.Text.StringBuilder sb = new System.Text.StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                sb.Append(char.IsControl(c) ? ' ' : c);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Returns the first "key": "string" match; the value stops at the next quote, and a number
        /// or other non-string value gives an empty string, which is why Parse cuts nested sections
        /// out first.
        /// </summary>
        private static string Str(string json, string key)
        {
            Match m = Regex.Match(json, "\"" + key + "\"\\s*:\\s*\"([^\"]*)\"", RegexOptions.None, MatchTimeout);
            return m.Success ? m.Groups[1].Value : string.Empty;
        }

        /// <summary>
        /// Checks run in order: key configured, SignatureV2 present, then verification of the
        /// rebuilt payload; error explains the first failure.
        /// </summary>
        public bool VerifySignature(out string error)
        {
            error = null;
            if (!ReleaseKey.IsConfigured) { error = "в апдейтер не вшит открытый ключ (dist\\New-SigningKey.ps1 не запускали)"; return false; }
            if (string.IsNullOrEmpty(SignatureV2)) { error = string.IsNullOrEmpty(Signature) ? "манифест не подписан" : "манифест без подписи формата v2 (signatureV2), старый формат не принимается"; return false; }
            // Flattens ByYear into (year, (sha256, size)) pairs in the dictionary's enumeration
            // order.
            List<KeyValuePair<string, Tuple<string, long>>> years = new List<KeyValuePair<string, Tuple<string, long>>>();
            foreach (KeyValuePair<string, Entry> kv in ByYear) years.Add(new KeyValuePair<string, Tuple<string, long>>(kv.Key, Tuple.Create(kv.Value.Sha256, kv.Value.Size)));
            // Notes, NotesUrl and Changes are not passed into the payload; a missing updater
            // contributes empty strings and size 0.
            string payload = ManifestSignature.BuildPayloadV2(Version, Channel, ReleasedAt, MinUpdaterVersion,
                Updater != null ? Updater.Sha256 : string.Empty, Updater != null ? Updater.Size : 0L,
                Updater != null ? Updater.Version : string.Empty, years);
            // Both the current and the previous public key are handed to Verify.
            if (!ManifestSignature.Verify(payload, SignatureV2, ReleaseKey.PublicKeyHex, ReleaseKey.PreviousPublicKeyHex))
            { error = "подпись v2 не сошлась (ключ 47c1bf1a35b95862)"; return false; }
            return true;
        }
    }
}

/*
 * A hand-written HTTP and JSON client for the cabinet's enduser API. Every public call goes
 * through Send, which returns either a network error or a status code and body. Each caller maps
 * that result the same way: a network error means offline, 401/403 (401 only for Auth) means a
 * dead session or bad login, any other non-2xx becomes a readable message from DescribeHttpError,
 * and a 2xx is parsed. Parsing uses plain string scans: TopLevelObjects splits the "data" array,
 * ExtractString reads a key's value, and Esc escapes strings for bodies built by concatenation.
 * The only shared state is ProxyOverride, which Send reads on every request.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace AlraDex.Core.Licensing
{
    /// <summary>
    /// Client for ShM's enduser API. .NET 4.8 has no built-in JSON serializer, so the wire
    /// format is written by hand. A 401/403 means a dead session; a network failure is
    /// reported as offline rather than as a verdict.
    ///
    /// HTTPS goes through .NET's own HttpClient and the OS trust store, with Windows' system proxy.
    /// </summary>
    public static class ShmClient
    {
        /// <summary>The ShM enduser API base URL.</summary>
        public const string BaseUrl = "https://api.cabinet.example/shm/v1";

        /// <summary>
        /// Test seam for the proxy the transport uses; null = WebRequest.GetSystemWebProxy()
        /// (Windows' proxy settings).
        /// </summary>
        public static IWebProxy ProxyOverride;

        /// <summary>
        /// Reachability probe for ShM's ping endpoint (GET /test). No session cookie.
        /// </summary>
        public static bool Ping(out string error, int timeoutSeconds = 10)
        {
            // The out parameter gets a value up front, so callers read an empty error on success.
            error = string.Empty;
            // No body and no session id, so the request carries no content and no Cookie header.
            Response r = Send("GET", "/test", null, null, timeoutSeconds);
            if (r.NetworkError != null)
            {
                error = r.NetworkError;
                return false;
            }

            // Any status outside 200–299 counts as unreachable, with a message built from the
            // status and the response body.
            if (r.Code < 200 || r.Code >= 300)
            {
                error = DescribeHttpError(r.Code, r.Body);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Signs in with a cabinet login. The session id comes back in the body's <c>id</c>.
        /// </summary>
        public static ShmAuthResult Auth(string login, string password, int timeoutSeconds = 15)
        {
            ShmAuthResult result = new ShmAuthResult();

            // Esc keeps quotes, backslashes and control characters from breaking the hand-built
            // JSON; a password a"b is sent as a\"b.
            string body = "{\"login\":\"" + Esc(login) + "\",\"password\":\"" + Esc(password) + "\"}";
            Response resp = Send("POST", "/user/auth", body, null, timeoutSeconds);
            if (resp.NetworkError != null)
            {
                result.Offline = true;
                result.Error = resp.NetworkError;
                return result;
            }

            // Only 401 reads as wrong credentials here; a 403 gets the generic error message,
            // unlike Services and the storage calls, where 403 also means an expired session.
            if (resp.Code == 401)
            {
                result.Error = "Неверный логин или пароль.";
                return result;
            }

            if (resp.Code < 200 || resp.Code >= 300)
            {
                result.Error = DescribeHttpError(resp.Code, resp.Body);
                return result;
            }

            // The first "id" key found in the body text is taken as the session id. ExtractString
            // returns empty when the key is absent, which is caught just below.
            string sid = ExtractString(resp.Body, "id");
            if (string.IsNullOrEmpty(sid))
            {
                result.Error = "Сервер ответил без идентификатора сессии. Попробуйте позже.";
                return result;
            }

            result.Ok = true;
            result.SessionId = sid;
            return result;
        }

        /// <summary>
        /// The account's service list. Only active entries count, and an active entry of the
        /// plugin's own category is preferred outright.
        /// </summary>
        public static ShmServicesResult Services(string sessionId, int timeoutSeconds = 10)
        {
            ShmServicesResult result = new ShmServicesResult();
            // With no session there is no request at all; the result is reported exactly like a
            // rejected session.
            if (string.IsNullOrEmpty(sessionId))
            {
                result.SessionExpired = true;
                result.Error = "Вы не вошли в аккаунт. Войдите, чтобы продолжить.";
                return result;
            }

            Response resp = Send("GET", "/user/service", null, sessionId, timeoutSeconds);
            if (resp.NetworkError != null)
            {
                result.Offline = true;
                result.Error = resp.NetworkError;
                return result;
            }

            // Both 401 and 403 mark the session as dead, so callers sign out rather than retry.
            if (resp.Code == 401 || resp.Code == 403)
            {
                result.SessionExpired = true;
                result.Error = "Сессия устарела, войдите в аккаунт заново.";
                return result;
            }

            if (resp.Code < 200 || resp.Code >= 300)
            {
                result.Error = DescribeHttpError(resp.Code, resp.Body);
                return result;
            }

            // Ok means only that the call succeeded. When no service is active, ParseServices
            // leaves Active unset and the account reads as having no subscription.
            ParseServices(resp.Body, result);
            result.Ok = true;
            return result;
        }

        /// <summary>
        /// Remote-storage read. A missing key (404) is a successful, empty read — that is the
        /// normal state of a seat list that has never been written.
        /// </summary>
        public static ShmStorageResult StorageGet(string sessionId, string key, int timeoutSeconds = 10)
        {
            ShmStorageResult result = new ShmStorageResult();

            // EscapeDataString keeps the key a single path segment, even when it contains '/' or
            // spaces.
            Response resp = Send("GET", "/storage/manage/" + Uri.EscapeDataString(key), null, sessionId, timeoutSeconds);
            if (resp.NetworkError != null)
            {
                result.Offline = true;
                result.Error = resp.NetworkError;
                return result;
            }

            if (resp.Code == 401 || resp.Code == 403)
            {
                result.SessionExpired = true;
                result.Error = "Сессия устарела, войдите в аккаунт заново.";
                return result;
            }

            // Body is not assigned on a 404. SeatList.Parse reads a null or empty blob as an empty
            // seat list.
            if (resp.Code == 404)
            {
                result.Ok = true;
                return result;
            }

            if (resp.Code < 200 || resp.Code >= 300)
            {
                result.Error = DescribeHttpError(resp.Code, resp.Body);
                return result;
            }

            result.Ok = true;
            // A null body is coerced to empty, so a 2xx read never hands back null.
            result.Body = resp.Body ?? string.Empty;
            return result;
        }

        /// <summary>Remote-storage write (body sent raw — not JSON-quoted).</summary>
        public static ShmStorageResult StoragePut(string sessionId, string key, string body, int timeoutSeconds = 10)
        {
            ShmStorageResult result = new ShmStorageResult();

            // A null body is sent as "", so a POST always carries a JSON content part.
            Response resp = Send("POST", "/storage/manage/" + Uri.EscapeDataString(key), body ?? string.Empty, sessionId, timeoutSeconds);
            if (resp.NetworkError != null)
            {
                result.Offline = true;
                result.Error = resp.NetworkError;
                return result;
            }

            if (resp.Code == 401 || resp.Code == 403)
            {
                result.SessionExpired = true;
                result.Error = "Сессия устарела, войдите в аккаунт заново.";
                return result;
            }

            if (resp.Code < 200 || resp.Code >= 300)
            {
                result.Error = DescribeHttpError(resp.Code, resp.Body);
                return result;
            }

            result.Ok = true;
            return result;
        }

        // ------------------------------------------------------------------ parsing

        /// <summary>
        /// Shared by the live client and the tests: an active service of the plugin's category first,
        /// then any active service, then nothing.
        /// </summary>
        internal static void ParseServices(string json, ShmServicesResult result)
        {
            // Holds the first active item whose category does not match, used only if no matching
            // item turns up.
            string fallback = null;
            foreach (string item in TopLevelObjects(json))
            {
                // ExtractString returns empty for a missing key, so an item with no status is
                // skipped as inactive.
                bool active = string.Equals(ExtractString(item, "status"), "active", StringComparison.OrdinalIgnoreCase);
                if (!active)
                {
                    continue;
                }

                // ExtractString returns empty rather than null, so StartsWith also works on items
                // without a category.
                string category = ExtractString(item, "category");
                // Prefix match: any category starting with "alradex", case-insensitive, wins at
                // once and ends the scan.
                if (category.StartsWith("alradex", StringComparison.OrdinalIgnoreCase))
                {
                    Fill(result, item);
                    return;
                }

                // Only the first active non-matching item is kept. With [active "x", active "y"],
                // "x" is filled; adding an active "alradex-pro" anywhere would win instead.
                if (fallback == null)
                {
                    fallback = item;
                }
            }

            if (fallback != null)
            {
                // With no active item, result is left untouched and Active keeps its initial
                // value.
                Fill(result, fallback);
            }
        }

        private static void Fill(ShmServicesResult result, string item)
        {
            result.Active = true;
            result.ServiceName = ExtractString(item, "name");
            result.Expire = ExtractString(item, "expire");
            result.UserServiceId = ExtractString(item, "user_service_id");
            result.Category = ExtractString(item, "category");
            int seats;
            // "seats": 3 and "seats": "3" both give 3. Zero, a negative number or a non-number
            // leaves Seats as it was, and the caller then falls back to its default.
            if (int.TryParse(ExtractString(item, "seats"), out seats)
                && seats > 0)
            {
                result.Seats = seats;
            }
        }

        /// <summary>
        /// The objects of the top-level <c>"data"</c> array. Nested objects belong to the item
        /// they sit inside, so the walk goes by brace depth.
        /// </summary>
        internal static List<string> TopLevelObjects(string json)
        {
            List<string> objects = new List<string>();
            if (string.IsNullOrEmpty(json))
            {
                return objects;
            }

            // This takes the first "data" text anywhere in the body; the array is the first '['
            // after it.
            int dataKey = json.IndexOf("\"data\"", StringComparison.Ordinal);
            if (dataKey < 0)
            {
                return objects;
            }

            int open = json.IndexOf('[', dataKey);
            if (open < 0)
            {
                return objects;
            }

            int depth = 0;
            int objStart = -1;
            bool inString = false;
            // The scan tracks brace depth outside strings. For data:[{"a":{"b":1}},{"c":2}] it
            // yields two strings, the first with its nested object. A ']' at depth 0 ends the
            // array, while arrays inside items sit at depth above 0 and are passed over.
            for (int i = open + 1; i < json.Length; i++)
            {
                char c = json[i];
                if (inString)
                {
                    if (c == '\\')
                    {
                        // Skips the escaped character, so \" inside a string does not end it.
                        i++;
                    }
                    else if (c == '"')
                    {
                        inString = false;
                    }
                    continue;
                }

                if (c == '"')
                {
                    inString = true;
                }
                else if (c == '{')
                {
                    if (depth == 0)
                    {
                        objStart = i;
                    }
                    depth++;
                }
                else if (c == '}')
                {
                    depth--;
                    // objStart must be set, so only a '}' that closes an object opened at depth 0
                    // yields an item.
                    if (depth == 0 && objStart >= 0)
                    {
                        objects.Add(json.Substring(objStart, i - objStart + 1));
                        objStart = -1;
                    }
                }
                else if (c == ']' && depth == 0)
                {
                    break;
                }
            }

            return objects;
        }

        /// <summary>
        /// Value of the first occurrence of a key. JSON string values are unescaped so they can round-trip
        /// back through <see cref="Esc"/> intact; numbers, booleans and null come back as their
        /// literal text.
        /// </summary>
        internal static string ExtractString(string json, string name)
        {
            if (string.IsNullOrEmpty(json))
            {
                return string.Empty;
            }

            // The search matches the first quoted text equal to the key, at any nesting depth.
            string key = "\"" + name + "\"";
            int k = json.IndexOf(key, StringComparison.Ordinal);
            if (k < 0)
            {
                return string.Empty;
            }

            int i = k + key.Length;
            // Only colons, spaces and tabs are skipped between the key and its value.
            while (i < json.Length && (json[i] == ':' || json[i] == ' ' || json[i] == '\t'))
            {
                i++;
            }

            if (i >= json.Length)
            {
                return string.Empty;
            }

            if (json[i] == '"')
            {
                StringBuilder sb = new StringBuilder();
                i++;
                for (; i < json.Length; i++)
                {
                    char c = json[i];
                    // A backslash as the very last character fails this test and is appended as
                    // is.
                    if (c == '\\' && i + 1 < json.Length)
                    {
                        char e = json[++i];
                        switch (e)
                        {
                            case 'n': sb.Append('\n'); break;
                            case 't': sb.Append('\t'); break;
                            case 'r': sb.Append('\r'); break;
                            case '"': sb.Append('"'); break;
                            case '\\': sb.Append('\\'); break;
                            case '/': sb.Append('/'); break;
                            case 'u':
                                int code;
                                if (i + 4 < json.Length
                                    && int.TryParse(json.Substring(i + 1, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out code))
                                {
                                    sb.Append((char)code);
                                    i += 4;
                                }
                                break;
                            default: sb.Append(e); break;
                        }
                        continue;
                    }

                    if (c == '"')
                    {
                        // An unterminated string returns whatever was collected up to the end of
                        // the text.
                        break;
                    }

                    sb.Append(c);
                }

                return sb.ToString();
            }

            int start = i;
            // Unquoted values run to the next ',', '}' or ']' and are trimmed: "seats": 3 } gives
            // "3", and null gives "null".
            while (i < json.Length && json[i] != ',' && json[i] != '}' && json[i] != ']')
            {
                i++;
            }

            return json.Substring(start, i - start).Trim();
        }

        private class Response
        {
            /// <summary>HTTP status, 0 for any network-level failure.</summary>
            public int Code;
            /// <summary>
            /// Starts empty, so a failed request hands DescribeHttpError empty text rather than
            /// null.
            /// </summary>
            public string Body = string.Empty;
            public string NetworkError;
        }

        // ------------------------------------------------------------------ transport

        private static Response Send(string method, string path, string body, string sessionId, int timeoutSeconds)
        {
            Response r = new Response();
            try
            {
                // With cookies off, the session reaches the server only through the manual Cookie
                // header added below.
                HttpClientHandler handler = new HttpClientHandler { UseCookies = false };
                try
                {
                    // Always go through an explicit proxy object: Windows' live proxy settings,
                    // or the test override.
                    handler.UseProxy = true;
                    // The system proxy is read on every call, so a change to the Windows settings
                    // applies to the next request.
                    handler.Proxy = ProxyOverride ?? WebRequest.GetSystemWebProxy();
                }
                catch
                {
                    // Proxy not settable: default proxy detection.
                }

                using (HttpClient http = new HttpClient(handler))
                {
                    // Timeouts have a floor of 5 seconds: a request for 2 seconds waits 5.
                    http.Timeout = TimeSpan.FromSeconds(Math.Max(5, timeoutSeconds));

                    // Any method other than "POST" is sent as GET.
                    using (HttpRequestMessage req = new HttpRequestMessage(method == "POST" ? HttpMethod.Post : HttpMethod.Get, BaseUrl + path))
                    {
                        if (!string.IsNullOrEmpty(sessionId))
                        {
                            // The header is added without validation and carries the session as
                            // the session_id cookie.
                            req.Headers.TryAddWithoutValidation("Cookie", "session_id=" + sessionId);
                        }

                        if (body != null)
                        {
                            // UTF8Encoding(false) writes no byte-order mark ahead of the JSON.
                            req.Content = new StringContent(body, new UTF8Encoding(false), "application/json");
                        }

                        // Blocks the calling thread until the response arrives; a timeout surfaces
                        // as an exception that the catch below handles.
                        HttpResponseMessage resp = http.SendAsync(req).GetAwaiter().GetResult();
                        r.Code = (int)resp.StatusCode;
                        // The body is read for every status, so error responses reach
                        // DescribeHttpError and their "error"/"msg" detail.
                        r.Body = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                        resp.Dispose();
                    }
                }
            }
            catch (Exception ex)
            {
                // The innermost exception is used because it usually holds the underlying socket
                // or TLS message.
                Exception inner = ex;
                while (inner.InnerException != null)
                {
                    inner = inner.InnerException;
                }

                // HttpClient reports its timeout as TaskCanceledException, which gets its own
                // message. Code stays 0 whenever NetworkError is set.
                r.NetworkError = ex is TaskCanceledException
                    ? "Сервер не ответил за отведённое время."
                    : "Нет связи с сервером: " + inner.Message;
            }

            return r;
        }

        private static string DescribeHttpError(int code, string bodyText)
        {
            // The detail comes from the body's "error" key, or "msg" if that is empty. A 503 with
            // {"error":"maintenance"} ends in " (maintenance)".
            string detail = ExtractString(bodyText, "error");
            if (string.IsNullOrEmpty(detail))
            {
                detail = ExtractString(bodyText, "msg");
            }

            if (!string.IsNullOrEmpty(detail))
            {
                detail = " (" + detail + ")";
            }

            switch (code)
            {
                case 404:
                    return "Проверка подписки недоступна (404). Возможно, на сервере идут работы." + detail;
                case 429:
                    return "Слишком много запросов (429). Подождите минуту." + detail;
                case 500:
                case 502:
                case 503:
                    return "Сервер временно недоступен (" + code + "). Попробуйте позже." + detail;
                default:
                    return "Ошибка сервера (" + code + ")." + detail;
            }
        }

        /// <summary>
        /// JSON string escaping — every control character, not just the usual three. A password
        /// containing a raw TAB otherwise fails authentication with a message that says nothing
        /// about why.
        /// </summary>
        internal static string Esc(string s)
        {
            if (string.IsNullOrEmpty(s))
            {
                return string.Empty;
            }

            // The capacity leaves room for a few escapes without regrowing the buffer.
            StringBuilder sb = new StringBuilder(s.Length + 8);
            foreach (char c in s)
            {
                switch (c)
                {
                    case '\"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < 0x20)
                        {
                            sb.Append("\\u").Append(((int)c).ToString("x4"));
                        }
                        else
                        {
                            sb.Append(c);
                        }
                        break;
                }
            }

            return sb.ToString();
        }
    }
}

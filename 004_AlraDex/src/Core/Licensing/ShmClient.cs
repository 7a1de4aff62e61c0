/*
 * Sends synchronous requests to the SHM HTTP API at BaseUrl and turns the replies into result
 * objects for login, the account's services with seat counts, and per-key account storage. Every
 * request goes through Send, which builds a fresh handler and client, attaches the session as a
 * Cookie header and catches any exception as a NetworkError string plus a chained Detail. Auth,
 * Services and the storage calls pass the raw code and body to an Interpret* method, which checks
 * in a fixed order: network failure, then 401, then special codes, then non-2xx, then the shape of
 * the body. Bodies are read with small string scanners instead of a JSON parser. The session id
 * that Auth returns is what Services and the storage calls send back, and ProxyOverride is static
 * state read on every request.
 */
namespace AlraDex.Core.Licensing
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Net;
    using System.Net.Http;
    using System.Net.Security;
    using System.Security.Authentication;
    using System.Text;
    using System.Threading.Tasks;

    /// <summary>
    /// Клиент сервера SHM: вход в аккаунт, услуги аккаунта с числом мест
    /// и общее пространство аккаунта.
    /// </summary>
    public static class ShmClient
    {
        /// <summary>
        /// Each request URL is this prefix plus a path such as "/user/auth", so the value must not
        /// end with a slash.
        /// </summary>
        public const string BaseUrl = "https://api.shm.example/shm/v1";

        /// <summary>
        /// Read by Send on every call and never written in this class. While it is null, requests
        /// go through the system proxy with the current user's credentials.
        /// </summary>
        public static IWebProxy ProxyOverride;

        /// <summary>
        /// Hand-off between Send and the callers. A non-null NetworkError means no HTTP reply
        /// arrived, and Code is then left at 0.
        /// </summary>
        private class Response
        {
            /// <summary>
            /// HTTP status as an integer. Callers test NetworkError first, so the value 0 from a
            /// failed request never reaches the 2xx range checks.
            /// </summary>
            public int Code;
            /// <summary>
            /// Short user-facing reason from DescribeNetworkError. It stays null whenever the
            /// server replied, even with an error status.
            /// </summary>
            public string NetworkError;
            public string Body = string.Empty;
            public string Detail = string.Empty;
        }

        /// <summary>
        /// Сообщение, когда ответил сервер, но это не наш сервер, а чужая страница: вход
        /// через браузер корпоративной сети на порту, который она держит открытым.
        /// </summary>
        private const string NotOurServer = "Ответил не сервер AlraDex. Возможно, сеть требует входа через браузер.";

        /// <summary>
        /// The check passes only on a 2xx reply to "/test". The body is read only to build the
        /// error text.
        /// </summary>
        public static bool Ping(out string error, int timeoutSeconds = 10)
        {
            error = string.Empty;
            // A null body makes this a plain GET with no content. A null session id means no
            // Cookie header is sent.
            var response = Send("GET", "/test", null, null, timeoutSeconds);
            if (response.NetworkError != null)
            {
                error = $"{response.NetworkError} {response.Detail}";
                return false;
            }

            // /test — проверка соединения; решает только код ответа.
            if (response.Code < 200 || response.Code >= 300)
            {
                error = $"{DescribeHttpError(response.Code)} {ServerDetail(response.Code, response.Body)}";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Success is reported as Ok with SessionId taken from the reply's "id" field. That session
        /// id is what Services and the storage calls expect.
        /// </summary>
        public static ShmAuthResult Auth(string login, string password, int timeoutSeconds = 15)
        {
            // The JSON is built by hand, so both values go through Esc. For example, a password
            // p"1 becomes p\"1 in the body.
            var body = $"{{\"login\":\"{Esc(login)}\",\"password\":\"{Esc(password)}\"}}";
            var response = Send("POST", "/user/auth", body, null, timeoutSeconds);
            return InterpretAuth(response.Code, response.Body, response.NetworkError, response.Detail);
        }

        /// <summary>
        /// Разбор ответа входа (вынесен из Auth, чтобы его проверял тест без сети).
        /// </summary>
        internal static ShmAuthResult InterpretAuth(int code, string body, string networkError, string networkDetail = null)
        {
            // A network failure is checked first and marks Offline, so callers can tell an
            // unreachable server apart from refused credentials. A 401 gets a fixed
            // wrong-credentials message without Detail. Any other non-2xx reply gets the generic
            // text plus ServerDetail.
            var result = new ShmAuthResult();
            if (networkError != null)
            {
                result.Offline = true;
                result.Error = networkError;
                result.Detail = networkDetail ?? string.Empty;
                return result;
            }

            if (code == 401)
            {
                result.Error = "Неверный логин или пароль.";
                return result;
            }

            if (code < 200 || code >= 300)
            {
                result.Error = DescribeHttpError(code);
                result.Detail = ServerDetail(code, body);
                return result;
            }

            // Only the first "id" key in the body counts. A 2xx reply without it is a failure,
            // with Offline left false.
            var sessionId = ExtractString(body, "id");
            if (string.IsNullOrEmpty(sessionId))
            {
                result.Error = "Сервер ответил без идентификатора сессии. Попробуйте позже.";
                result.Detail = ServerDetail(code, body);
                return result;
            }

            result.Ok = true;
            result.SessionId = sessionId;
            return result;
        }

        /// <summary>
        /// Услуги аккаунта. Берётся активная запись с category = alradex*,
        /// иначе первая активная запись.
        /// </summary>
        public static ShmServicesResult Services(string sessionId, int timeoutSeconds = 10)
        {
            // Without a session no request is made. The call reports SessionExpired, so callers
            // take the same path as for a 401.
            if (string.IsNullOrEmpty(sessionId))
            {
                return new ShmServicesResult
                {
                    SessionExpired = true,
                    Error = "Вы не вошли в аккаунт. Войдите, чтобы продолжить.",
                };
            }

            var response = Send("GET", "/user/service", null, sessionId, timeoutSeconds);
            return InterpretServices(response.Code, response.Body, response.NetworkError, response.Detail);
        }

        /// <summary>
        /// Разбор ответа списка услуг (вынесен из Services, чтобы его проверял тест без сети).
        /// </summary>
        internal static ShmServicesResult InterpretServices(int code, string body, string networkError, string networkDetail = null)
        {
            // The order of checks matters. A 401 sets SessionExpired before the generic non-2xx
            // branch can claim it, and the data-array check runs only on 2xx replies.
            var result = new ShmServicesResult();
            if (networkError != null)
            {
                result.Offline = true;
                result.Error = networkError;
                result.Detail = networkDetail ?? string.Empty;
                return result;
            }

            if (code == 401)
            {
                result.SessionExpired = true;
                result.Error = "Сессия устарела, войдите в аккаунт заново.";
                return result;
            }

            if (code < 200 || code >= 300)
            {
                result.Error = DescribeHttpError(code);
                result.Detail = ServerDetail(code, body);
                return result;
            }

            // A 2xx reply without a "data": [ array is treated as Offline with NotOurServer, so a
            // foreign page answering with 200 is not read as an account with no services.
            if (!HasDataArray(body))
            {
                result.Offline = true;
                result.Error = NotOurServer;
                result.Detail = ServerDetail(code, body);
                return result;
            }

            // Ok is set even when ParseServices finds no active record. In that case Active is
            // simply left unset, which is how "no subscription" differs from an error.
            ParseServices(body, result);
            result.Ok = true;
            return result;
        }

        /// <summary>
        /// Общее пространство аккаунта: GET отдаёт JSON (404 — ещё ничего не сохраняли),
        /// POST принимает любую строку.
        /// </summary>
        public static ShmStorageResult StorageGet(string sessionId, string key, int timeoutSeconds = 10)
        {
            // The key is percent-escaped so it stays one path segment. For example, "a/b c"
            // becomes "a%2Fb%20c".
            var response = Send("GET", "/storage/manage/" + Uri.EscapeDataString(key), null, sessionId, timeoutSeconds);
            return InterpretStorage(response.Code, response.Body, response.NetworkError, response.Detail, read: true);
        }

        /// <summary>
        /// A null body is sent as an empty string, so a POST always carries application/json
        /// content.
        /// </summary>
        public static ShmStorageResult StoragePut(string sessionId, string key, string body, int timeoutSeconds = 10)
        {
            var response = Send("POST", "/storage/manage/" + Uri.EscapeDataString(key), body ?? string.Empty, sessionId, timeoutSeconds);
            return InterpretStorage(response.Code, response.Body, response.NetworkError, response.Detail, read: false);
        }

        /// <summary>
        /// Разбор ответа хранилища (общий для чтения и записи).
        /// </summary>
        internal static ShmStorageResult InterpretStorage(int code, string body, string networkError, string networkDetail, bool read)
        {
            // For reads, a 404 counts as success with an empty store. For writes, a 404 falls
            // through to the generic branch and gets DescribeHttpError's 404 text.
            var result = new ShmStorageResult();
            if (networkError != null)
            {
                result.Offline = true;
                result.Error = networkError;
                result.Detail = networkDetail ?? string.Empty;
                return result;
            }

            if (code == 401)
            {
                result.SessionExpired = true;
                result.Error = "Сессия устарела, войдите в аккаунт заново.";
                return result;
            }

            if (read && code == 404)
            {
                result.Ok = true; // запись ещё не создавали — значит пусто
                return result;
            }

            if (code < 200 || code >= 300)
            {
                result.Error = DescribeHttpError(code);
                result.Detail = ServerDetail(code, body);
                return result;
            }

            if (read)
            {
                // Surrounding whitespace is trimmed first, so a body of "  {..}" still passes the
                // '{' test. An empty body passes as well.
                var text = (body ?? string.Empty).Trim();
                // GET отдаёт JSON. Если пришло что-то другое — ответил не наш сервер
                // (например, страница входа через корпоративный браузер), и эти
                // данные трогать нельзя: иначе наше пустое состояние затрёт их
                // при следующей же записи.
                if (text.Length > 0 && text[0] != '{')
                {
                    result.Offline = true;
                    result.Error = NotOurServer;
                    result.Detail = ServerDetail(code, body);
                    return result;
                }

                result.Body = text;
            }

            result.Ok = true;
            return result;
        }

        /// <summary>
        /// Accepts "data" followed by optional whitespace, a colon, optional whitespace and '['.
        /// For example, "data" : [ gives true, while "data":{ or "data":null gives false. Only the
        /// first "data" occurrence is examined.
        /// </summary>
        internal static bool HasDataArray(string json)
        {
            if (string.IsNullOrEmpty(json))
            {
                return false;
            }

            var idx = json.IndexOf("\"data\"", StringComparison.Ordinal);
            if (idx < 0)
            {
                return false;
            }

            var i = idx + "\"data\"".Length;
            while (i < json.Length && char.IsWhiteSpace(json[i]))
            {
                i++;
            }

            if (i >= json.Length || json[i] != ':')
            {
                return false;
            }

            i++;
            while (i < json.Length && char.IsWhiteSpace(json[i]))
            {
                i++;
            }

            return i < json.Length && json[i] == '[';
        }

        /// <summary>
        /// Разбирает ответ /user/service и выбирает нужную запись.
        /// </summary>
        internal static void ParseServices(string json, ShmServicesResult result)
        {
            // Records are scanned in array order, and only those whose status equals "active" in
            // any letter case are considered. If no record qualifies, the result is left
            // untouched.
            string firstActive = null;
            foreach (var item in TopLevelObjects(json))
            {
                if (!string.Equals(ExtractString(item, "status"), "active", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // ExtractString returns an empty string, never null, when the field is missing, so
                // StartsWith is safe here. The first active alradex* record wins, even if other
                // active records come after it.
                if (ExtractString(item, "category").StartsWith("alradex", StringComparison.OrdinalIgnoreCase))
                {
                    Fill(result, item);
                    return;
                }

                if (firstActive == null)
                {
                    firstActive = item;
                }
            }

            // Аккаунт может быть заведён с иной категорией: если активная услуга всё же
            // есть, показываем её же имя, истечение и число мест, а не пустую вкладку.
            if (firstActive != null)
            {
                Fill(result, firstActive);
            }
        }

        /// <summary>
        /// Every text field comes from ExtractString, so a missing field becomes an empty string
        /// rather than null.
        /// </summary>
        private static void Fill(ShmServicesResult result, string item)
        {
            result.Active = true;
            result.ServiceName = ExtractString(item, "name");
            result.Expire = ExtractString(item, "expire");
            result.UserServiceId = ExtractString(item, "user_service_id");
            result.Category = ExtractString(item, "category");
            // Seats can arrive as a JSON number or a quoted string, because ExtractString returns
            // raw characters for the first and unescaped text for the second. A value of 0, a
            // negative number or non-numeric text leaves Seats unchanged.
            if (int.TryParse(ExtractString(item, "seats"), out var seats) && seats > 0)
            {
                result.Seats = seats;
            }
        }

        /// <summary>
        /// Верхнеуровневые объекты массива "data" — без разбора JSON целиком.
        /// </summary>
        internal static List<string> TopLevelObjects(string json)
        {
            // Scanning starts at the first '[' after the first "data" key and tracks brace depth.
            // Characters inside strings, including escaped quotes, are skipped so braces in values
            // do not count. For example, {"data":[{"a":{"b":1}},{"c":"}"}]} yields {"a":{"b":1}}
            // and {"c":"}"}.
            var list = new List<string>();
            if (string.IsNullOrEmpty(json))
            {
                return list;
            }

            var dataAt = json.IndexOf("\"data\"", StringComparison.Ordinal);
            if (dataAt < 0)
            {
                return list;
            }

            var arrStart = json.IndexOf('[', dataAt);
            if (arrStart < 0)
            {
                return list;
            }

            var depth = 0;
            var objStart = -1;
            var inStr = false;
            for (var i = arrStart + 1; i < json.Length; i++)
            {
                var c = json[i];
                if (inStr)
                {
                    if (c == '\\')
                    {
                        // Skips the escaped character, so the \" in "a\"b" does not end the
                        // string.
                        i++;
                    }
                    else if (c == '"')
                    {
                        inStr = false;
                    }

                    continue;
                }

                if (c == '"')
                {
                    inStr = true;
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
                    if (depth == 0 && objStart >= 0)
                    {
                        // The substring runs from the opening brace to the matching closing brace,
                        // both included.
                        list.Add(json.Substring(objStart, i - objStart + 1));
                        objStart = -1;
                    }
                }
                else if (c == ']' && depth == 0)
                {
                    break;
                }
            }

            return list;
        }

        /// <summary>
        /// Значение первого вхождения поля name. Строки возвращаются со снятым
        /// экранированием JSON (\" \\ \n ...). Если поле не строковое —
        /// возвращаются сырые символы до ближайшего разделителя.
        /// </summary>
        internal static string ExtractString(string json, string name)
        {
            // Searches the whole text for the first "name" key, whatever its nesting level. It
            // then skips colons, spaces and tabs before reading the value.
            if (string.IsNullOrEmpty(json))
            {
                return string.Empty;
            }

            var key = "\"" + name + "\"";
            var keyPos = json.IndexOf(key, StringComparison.Ordinal);
            if (keyPos < 0)
            {
                return string.Empty;
            }

            var i = keyPos + key.Length;
            while (i < json.Length && (json[i] == ':' || json[i] == ' ' || json[i] == '\t'))
            {
                i++;
            }

            if (i >= json.Length)
            {
                return string.Empty;
            }

            // Quoted value: characters are copied up to the first unescaped quote. If the closing
            // quote is missing, everything up to the end of the text is returned.
            if (json[i] == '"')
            {
                var sb = new StringBuilder();
                i++;
                while (i < json.Length)
                {
                    var c = json[i];
                    if (c == '\\' && i + 1 < json.Length)
                    {
                        var n = json[++i];
                        switch (n)
                        {
                            case 'n': sb.Append('\n'); break;
                            case 't': sb.Append('\t'); break;
                            case 'r': sb.Append('\r'); break;
                            case '"': sb.Append('"'); break;
                            case '\\': sb.Append('\\'); break;
                            case '/': sb.Append('/'); break;
                            case 'u':
                                if (i + 4 < json.Length
                                    && int.TryParse(json.Substring(i + 1, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var code))
                                {
                                    sb.Append((char)code);
                                    i += 4;
                                }

                                break;
                            default: sb.Append(n); break;
                        }

                        i++;
                        continue;
                    }

                    if (c == '"')
                    {
                        break;
                    }

                    sb.Append(c);
                    i++;
                }

                return sb.ToString();
            }

            // Unquoted value: raw characters are read up to the next comma or closing brace or
            // bracket, then trimmed. For example, "seats": 3 } gives "3" and "x": null gives
            // "null".
            var end = i;
            while (end < json.Length && json[end] != ',' && json[end] != '}' && json[end] != ']')
            {
                end++;
            }

            return json.Substring(i, end - i).Trim();
        }

        /// <summary>
        /// Обработчик запросов: заданный прокси или системный с учётными данными
        /// текущего пользователя; сертификат сервера принимается только без ошибок проверки.
        /// </summary>
        internal static HttpClientHandler CreateHandler(IWebProxy proxyOverride)
        {
            // If setting the proxy throws, the exception is swallowed and the handler keeps its
            // default proxy settings. The same applies to the certificate callback.
            var handler = new HttpClientHandler();
            try
            {
                handler.UseProxy = true;
                if (proxyOverride != null)
                {
                    handler.Proxy = proxyOverride;
                }
                else
                {
                    var systemProxy = WebRequest.GetSystemWebProxy();
                    // The current user's default credentials let a proxy that requires
                    // authentication accept the request. Without them such a proxy answers 407.
                    systemProxy.Credentials = CredentialCache.DefaultCredentials;
                    handler.Proxy = systemProxy;
                }
            }
            catch
            {
            }

            try
            {
                // The callback accepts a certificate only when the platform reports no policy
                // errors. A certificate substituted by a proxy therefore fails the handshake, and
                // DescribeNetworkError reports that case separately.
                handler.ServerCertificateCustomValidationCallback = (message, certificate, chain, errors) => errors == SslPolicyErrors.None;
            }
            catch
            {
            }

            return handler;
        }

        /// <summary>
        /// A new handler and client are created for each call and disposed at the end of it. Any
        /// method other than "POST" is sent as GET. The call blocks until the reply body has been
        /// read.
        /// </summary>
        private static Response Send(string method, string path, string body, string sessionId, int timeoutSeconds)
        {
            var response = new Response();
            try
            {
                var handler = CreateHandler(ProxyOverride);
                // With the handler's cookie handling off, the Cookie header added below is the one
                // that reaches the server.
                handler.UseCookies = false;
                using (var client = new HttpClient(handler)
                {
                    Timeout = TimeSpan.FromSeconds(Math.Max(5, timeoutSeconds)),
                })
                using (var request = new HttpRequestMessage(
                    method == "POST" ? HttpMethod.Post : HttpMethod.Get,
                    BaseUrl + path))
                {
                    // Сессия передаётся заголовком Cookie: session_id=<id>.
                    if (!string.IsNullOrEmpty(sessionId))
                    {
                        request.Headers.TryAddWithoutValidation("Cookie", "session_id=" + sessionId);
                    }

                    if (body != null)
                    {
                        // The UTF-8 encoding is created without a byte-order mark, so the body
                        // starts directly with the JSON text.
                        request.Content = new StringContent(body, new UTF8Encoding(false), "application/json");
                    }

                    // A non-success status does not throw here. Only transport failures, timeouts
                    // and TLS failures reach the catch, and error statuses come back as a Code for
                    // the callers to judge.
                    using (var reply = client.SendAsync(request).GetAwaiter().GetResult())
                    {
                        response.Code = (int)reply.StatusCode;
                        response.Body = reply.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                    }
                }
            }
            catch (Exception ex)
            {
                response.NetworkError = DescribeNetworkError(ex);
                response.Detail = NetworkDetail(ex);
            }

            return response;
        }

        /// <summary>
        /// Причина недоступности сервера по-человечески. Различие ошибок важно для диагноза:
        /// таймаут — адрес закрыт в корпоративной сети, недоверие к сертификату — прокси
        /// подменяет TLS, иначе — нет связи.
        /// </summary>
        internal static string DescribeNetworkError(Exception ex)
        {
            // Cancellation is tested only on the outermost exception, which is how HttpClient
            // reports its Timeout. An AuthenticationException is searched for through the whole
            // InnerException chain.
            if (ex is TaskCanceledException || ex is OperationCanceledException)
            {
                return "Сервер не ответил за отведённое время.";
            }

            for (var cur = ex; cur != null; cur = cur.InnerException)
            {
                if (cur is AuthenticationException)
                {
                    return "Не удалось установить защищённое соединение с сервером. Возможно, сеть подменяет сертификаты.";
                }
            }

            return "Нет связи с сервером. Проверьте интернет и настройки прокси.";
        }

        /// <summary>
        /// Цепочка вложенных ошибок для лога диагностики: тип и сообщение каждого уровня.
        /// </summary>
        internal static string NetworkDetail(Exception ex)
        {
            // Walks from the outer exception inward and joins the levels with " <- ". For example:
            // HttpRequestException: ... <- AuthenticationException: ....
            var sb = new StringBuilder();
            for (var cur = ex; cur != null; cur = cur.InnerException)
            {
                if (sb.Length > 0)
                {
                    sb.Append(" <- ");
                }

                sb.Append(cur.GetType().Name).Append(": ").Append(cur.Message);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Тело ответа сервера (error) — самая точная подсказка оператору,
        /// обрезанное до 200 символов.
        /// </summary>
        internal static string ServerDetail(int code, string bodyText)
        {
            // Prefers the body's "error" field, then "msg", then the raw body cut to 200
            // characters plus "…". Line breaks are replaced with spaces so the result fits on one
            // line. For example, code 500 with body {"error":"db down"} gives "HTTP 500: db down",
            // and an empty body gives just "HTTP 500".
            var detail = ExtractString(bodyText, "error");
            if (string.IsNullOrEmpty(detail))
            {
                detail = ExtractString(bodyText, "msg");
            }

            if (string.IsNullOrEmpty(detail) && !string.IsNullOrEmpty(bodyText))
            {
                detail = bodyText.Length > 200 ? bodyText.Substring(0, 200) + "…" : bodyText;
            }

            return $"HTTP {code}" + (string.IsNullOrEmpty(detail) ? string.Empty : $": {detail.Replace('\r', ' ').Replace('\n', ' ')}");
        }

        /// <summary>
        /// Перевод HTTP-кода в человеческое сообщение. Особый случай — 407, прокси корпоративной сети.
        /// </summary>
        internal static string DescribeHttpError(int code)
        {
            // 401 is absent because Auth, Services and the storage calls handle it before calling
            // here. Ping has no such branch, so a 401 there gets the default text.
            switch (code)
            {
                case 403:
                    return "Сервер отказал в доступе (403). Возможно, адрес закрыт в сети компании.";
                case 404:
                    return "Проверка подписки недоступна (404). Возможно, на сервере идут работы.";
                case 407:
                    return "Прокси не пропустил запрос (407). Проверьте настройки прокси.";
                case 429:
                    return "Слишком много запросов (429). Подождите минуту.";
                case 500:
                case 502:
                case 503:
                    return $"Сервер временно недоступен ({code}). Попробуйте позже.";
                default:
                    return $"Ошибка сервера ({code}).";
            }
        }

        internal static string Esc(string s)
        {
            if (string.IsNullOrEmpty(s))
            {
                return string.Empty;
            }

            var sb = new StringBuilder(s.Length + 8);
            foreach (var c in s)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < ' ')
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

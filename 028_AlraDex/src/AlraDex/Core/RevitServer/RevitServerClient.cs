/*
 * Lists the subfolders and models of one Revit Server folder through the admin REST service, and
 * builds the path strings used to address folders and models. BuildFolderPath turns the browser's
 * navigation parts into the pipe-separated path that GetContents escapes into the request URL,
 * while BuildModelRsn turns the same parts plus a model name into an RSN path. GetContents sends
 * one GET request, parses the JSON body into RsContents through Parse, and copies the non-empty
 * names into two sorted lists. It reports failure through its bool result and error text rather
 * than by throwing, and no state is kept between calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Runtime.Serialization.Json;
using System.Text;

namespace AlraDex.Core.RevitServer
{
    /// <summary>
    /// Разобранное содержимое папки Revit Server: подпапки и модели.
    /// </summary>
    public class RsContents
    {
        /// <summary>
        /// DataContractJsonSerializer fills these from JSON members with the same names; a member
        /// missing from the body stays null, which GetContents checks before reading.
        /// </summary>
        public RsItem[] Folders { get; set; }
        public RsItem[] Models { get; set; }

        /// <summary>
        /// Путь папки, как его вернула служба.
        /// </summary>
        public string Path { get; set; }
    }

    /// <summary>
    /// Элемент каталога Revit Server: подпапка или файл.
    /// </summary>
    public class RsItem
    {
        /// <summary>
        /// GetContents drops items whose Name is null or empty.
        /// </summary>
        public string Name { get; set; }
    }

    /// <summary>
    /// Клиент службы администрирования Revit Server
    /// (`RevitServerAdminRESTService{версия}/AdminRESTService.svc/{path}/contents`):
    /// список подпапок и моделей папки. В заголовках передаются `User-Name`,
    /// `User-Machine-Name` и `Operation-GUID`.
    /// </summary>
    public static class RevitServerClient
    {
        /// <summary>
        /// Путь папки для службы: `|папка|подпапка`, корень — `|`.
        /// </summary>
        public static string BuildFolderPath(IEnumerable<string> parts)
        {
            // Example: parts {"A", "", "B"} give "|A|B"; null parts give the root "|".
            if (parts == null) return "|";
            var sb = new StringBuilder();
            foreach (var p in parts)
                if (!string.IsNullOrEmpty(p)) sb.Append('|').Append(p);
            // When every part is empty, nothing is appended, so the result is still the root "|".
            return sb.Length == 0 ? "|" : sb.ToString();
        }

        /// <summary>
        /// Полный путь модели для запуска выгрузки: <c>RSN://хост/папка/…/модель</c>.
        /// </summary>
        public static string BuildModelRsn(string host, IEnumerable<string> parts, string modelName)
        {
            var path = "RSN://" + host;
            if (parts != null)
                foreach (var p in parts)
                    if (!string.IsNullOrEmpty(p)) path += "/" + p;
            return path + "/" + modelName;
        }

        public static bool GetContents(string host, string version, string folderPath,
            out List<string> folders, out List<string> models, out string error)
        {
            // The out lists are created before any check, so callers get non-null lists even when
            // the call returns false.
            folders = new List<string>();
            models = new List<string>();
            error = null;

            if (string.IsNullOrWhiteSpace(host))
            {
                error = "Не указан сервер.";
                return false;
            }

            try
            {
                // Escaping turns each "|" into "%7C", so the whole folder path becomes one URL
                // segment, for example "|A|B" becomes "%7CA%7CB". A null path falls back to the
                // root.
                string escapedPath = Uri.EscapeDataString(folderPath ?? "|");
                // The version is joined to the service name with no separator, and the host is
                // trimmed only here.
                var url = "http://" + host.Trim() + "/RevitServerAdminRESTService"
                          + version + "/AdminRESTService.svc/"
                          + escapedPath + "/contents";
                var request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = "GET";
                // The timeout is in milliseconds, so GetResponse waits at most 20 s.
                request.Timeout = 20000;
                request.Accept = "application/json";

                // Safe replaces an empty user or machine name with a fixed fallback, so neither
                // header is sent blank.
                request.Headers["User-Name"] = Safe(Environment.UserName);
                request.Headers["User-Machine-Name"] = Safe(Environment.MachineName);
                // Новый идентификатор операции на каждый запрос.
                request.Headers["Operation-GUID"] = Guid.NewGuid().ToString();

                // GetResponse throws WebException on HTTP error statuses, so such replies end in
                // the catch below rather than being parsed.
                using (var response = (HttpWebResponse)request.GetResponse())
                using (var stream = response.GetResponseStream())
                {
                    if (stream == null)
                    {
                        error = "Пустой ответ сервера.";
                        return false;
                    }

                    // If Parse returns null (for example a JSON null body), both lists stay empty
                    // and the call still reports success.
                    var contents = Parse(stream);
                    if (contents != null)
                    {
                        if (contents.Folders != null)
                            foreach (var i in contents.Folders)
                                if (i != null && !string.IsNullOrEmpty(i.Name))
                                    folders.Add(i.Name);
                        if (contents.Models != null)
                            foreach (var m in contents.Models)
                                if (m != null && !string.IsNullOrEmpty(m.Name))
                                    models.Add(m.Name);
                    }
                }

                // The sort is case-insensitive, so the browser lists "b.rvt" and "B.rvt" side by
                // side in alphabetical order.
                folders.Sort(StringComparer.OrdinalIgnoreCase);
                models.Sort(StringComparer.OrdinalIgnoreCase);
                return true;
            }
            catch (Exception ex)
            {
                // Every failure inside the try ends here, whether a bad host, a timeout, an HTTP
                // error or unreadable JSON. The caller receives whatever RevitErrors.Explain
                // returns for the exception.
                error = RevitErrors.Explain(ex);
                return false;
            }
        }

        static string Safe(string s) => string.IsNullOrEmpty(s) ? "AlraDex" : s;

        static RsContents Parse(Stream stream)
        {
            var ser = new DataContractJsonSerializer(typeof(RsContents));
            return ser.ReadObject(stream) as RsContents;
        }
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using Batching;

namespace App.Store
{
    public class FolderListing
    {
        public ListingItem[] Folders { get; set; }
        public ListingItem[] Models { get; set; }
        public string Path { get; set; }
    }

    public class ListingItem
    {
        public string Name { get; set; }
    }

    /// <summary>
    /// Talks to one Revit Server over its REST API.
    /// </summary>
    public static class RevitServerApi
    {
        /// <summary>
        /// One client is shared by all calls, and the 20-second timeout applies to each request.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(20)
        };

        /// <summary>
        /// Example: ["A", "", "B"] gives "|A|B"; null, empty, or only empty parts give "".
        /// </summary>
        public static string JoinFolders(IEnumerable<string> parts)
        {
            if (parts == null) return string.Empty;

            var sb = new System.Text.StringBuilder();
            foreach (var part in parts)
                if (!string.IsNullOrEmpty(part))
                    sb.Append('|').Append(part);

            return sb.Length != 0 ? sb.ToString() : string.Empty;
        }

        public static string BuildEntryPath(string host, IEnumerable<string> folders, string name)
        {
            var path = "RSN://" + host;
            if (folders != null)
                foreach (var folder in folders)
                    if (!string.IsNullOrEmpty(folder))
                        path = path + "/" + folder;

            return path + "/" + name;
        }

        /// <summary>
        /// Lists one folder of a Revit Server by calling the REST API directly.
        /// <paramref name="folderPath"/> is the <c>|</c>-separated path beneath the
        /// server root.
        /// </summary>
        public static bool FetchListing(string host, string version,
            string folderPath, out List<string> folders, out List<string> models, out string err)
        {
            folders = new List<string>();
            models = new List<string>();
            err = null;

            if (string.IsNullOrWhiteSpace(host))
            {
                err = "Не вказано сервер.";
                return false;
            }

            try
            {
                // Only the URI path is escaped, and only once (by Uri.EscapeDataString).
                var escaped = Uri.EscapeDataString(folderPath ?? string.Empty);
                // For the root, folderPath "" yields
                // ".../AdminRESTService.svc/|000/getFolderContents"; for "|A" the escaped "%7CA"
                // comes before the unescaped "|000". The version string is inserted straight after
                // "RevitServerAdminRESTService".
                var uri = "http://" + host.Trim() + "/RevitServerAdminRESTService" + version +
                          "/AdminRESTService.svc/" + escaped + "|000/getFolderContents";

                using (var request = new HttpRequestMessage(HttpMethod.Get, uri))
                {
                    request.Headers.TryAddWithoutValidation("Accept", "application/json");
                    // Names are passed through ToAsciiSlug before being sent as header values.
                    request.Headers.TryAddWithoutValidation("User-Name", ToAsciiSlug(Environment.UserName));
                    request.Headers.TryAddWithoutValidation("User-Machine-Name", ToAsciiSlug(Environment.MachineName));
                    // A new GUID is generated for every request.
                    request.Headers.TryAddWithoutValidation("Operation-GUID", Guid.NewGuid().ToString());

                    // Synchronous Send blocks the calling thread; the view model calls this method
                    // inside Task.Run.
                    using (var response = Http.Send(request))
                    {
                        // A non-success status throws here and is turned into err by the catch
                        // below.
                        response.EnsureSuccessStatusCode();

                        using (var stream = response.Content.ReadAsStream())
                        {
                            if (stream == null)
                            {
                                err = "Порожня відповідь від сервера.";
                                return false;
                            }

                            var listing = Deserialize(stream);
                            // A JSON body of null deserializes to null, and the call still
                            // succeeds with empty lists.
                            if (listing != null)
                            {
                                if (listing.Folders != null)
                                    foreach (var f in listing.Folders)
                                        if (f != null && !string.IsNullOrEmpty(f.Name))
                                            folders.Add(f.Name);

                                if (listing.Models != null)
                                    foreach (var m in listing.Models)
                                        if (m != null && !string.IsNullOrEmpty(m.Name))
                                            models.Add(m.Name);
                            }
                        }
                    }
                }

                folders.Sort(StringComparer.OrdinalIgnoreCase);
                models.Sort(StringComparer.OrdinalIgnoreCase);
                return true;
            }
            catch (Exception ex)
            {
                // Timeouts, HTTP errors and JSON errors all end here and are turned into a message
                // by RevitErrors.Explain.
                err = AlraDex.Core.RevitErrors.Explain(ex);
                return false;
            }
        }

        /// <summary>Strict ASCII for request headers.</summary>
        private const string Cyrillic = "абвгдеёжзийклмнопрстуфхцчшщъыьэюяіїєў";

        /// <summary>
        /// Index-aligned with Cyrillic: the letter at position i maps to Latin[i], and an empty
        /// entry drops that letter.
        /// </summary>
        private static readonly string[] Latin =
        {
            "a","b","v","h","d","e","e","zh","z","i","y","k","l","m","n","o","p","r","s","t","u",
            "f","kh","ts","ch","sh","shch","","y","","e","iu","ia","i","yi","ie","u"
        };

        public static string ToAsciiSlug(string value)
        {
            var sb = new System.Text.StringBuilder();
            var s = value ?? string.Empty;
            for (var i = 0; i < s.Length; i++)
            {
                var c = s[i];
                // Printable ASCII (32–126) passes through unchanged.
                if (c >= 32 && c <= 126)
                {
                    sb.Append(c);
                    continue;
                }

                // Lookup is done on the lowercase form; for an uppercase source letter the first
                // Latin letter is capitalised, e.g. 'Ж' gives "Zh". Characters found neither in
                // ASCII nor in the table are dropped.
                var lower = char.ToLowerInvariant(c);
                var idx = Cyrillic.IndexOf(lower);
                if (idx >= 0)
                {
                    var latin = Latin[idx];
                    if (latin.Length > 0 && c != lower)
                        latin = char.ToUpperInvariant(latin[0]) + latin.Substring(1);
                    sb.Append(latin);
                }
            }

            var s2 = sb.ToString().Trim();
            // If nothing survives, or only spaces do, "PC" is used so the header is never empty.
            return s2.Length > 0 ? s2 : "PC";
        }

        private static FolderListing Deserialize(Stream stream)
        {
            using (var reader = new StreamReader(stream))
            {
                // Case-insensitive binding lets both "Folders" and "folders" fill the same
                // property.
                return JsonSerializer.Deserialize<FolderListing>(reader.ReadToEnd(),
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            }
        }
    }
}

/*
 * Turns a Navisworks clash XML export into a ClashReport. Each batchtest sets the unit factors,
 * each clashtest inside it becomes a ClashTest, and each clashresult beneath that becomes an item
 * built by ReadResult, which fills the two participants through ReadObject. ReadObject looks for a
 * Revit element id and a source file among each object's attributes and smart tags by name
 * matching, then falls back to id-like names and the path link. Property names from objects left
 * without an id go into one set shared across the file, which the report exposes only when no
 * participant anywhere got an id. The overload with a limit reads everything first and then trims.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using AlraDex.ClashManager.Models;
using ClashItem = ClashReporting.ClashResult;
using ClashParticipant = ClashReporting.ClashElement;
using ClashReport = ClashReporting.ClashReport;
using ClashSource = ClashReporting.ExportFormat;
using ClashTest = ClashReporting.ClashTest;

namespace AlraDex.ClashManager.Services
{
    public static class NavisworksXmlReader
    {
        /// <summary>
        /// Matched by substring, not equality, so a property named "Revit Element ID" hits the
        /// "Element ID" entry; the order of this array does not decide which property wins, the
        /// order of the properties does.
        /// </summary>
        static readonly string[] ElementIdNames =
            { "ID объекта", "Object ID", "Идентификатор элемента", "Element ID", "ElementId",
              "Id элемента", "LcRevitId", "Идентификатор" };

        /// <summary>
        /// Also substring matches; since "File" and "Source" are short, any property name
        /// containing either counts as a source file name.
        /// </summary>
        static readonly string[] SourceFileNames =
            { "Файл источника", "Source File", "Имя файла", "File Name", "Файл", "File", "Source" };

        /// <summary>
        /// Used only by the path link fallback in ReadObject to pick the node that names a model
        /// file.
        /// </summary>
        static readonly string[] ModelExtensions = { ".rvt", ".nwc", ".nwd", ".ifc", ".dwg", ".dgn" };

        /// <summary>
        /// Reads the report and keeps its first <paramref name="limit"/> results (0 keeps them all);
        /// <paramref name="total"/> counts every result in the file.
        /// </summary>
        public static ClashReport Read(string path, int limit, out int total)
        {
            // The whole file is parsed before trimming, so total is taken from the untrimmed
            // report.
            ClashReport report = Read(path);
            total = report.TotalCount;
            // left is one budget shared by the tests in order. Example with limit 5 and tests of 3
            // and 4 results: the first keeps 3 (left 2), the second is cut to 2 (left 0), and
            // every later test is emptied but stays in the list.
            int left = limit > 0 ? limit : int.MaxValue;
            foreach (ClashTest test in report.Tests)
            {
                if (test.Items.Count > left)
                {
                    test.Items.RemoveRange(left, test.Items.Count - left);
                }
                left -= test.Items.Count;
            }
            return report;
        }

        public static ClashReport Read(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                throw new ArgumentException("Не указан файл отчёта.");
            }
            if (!File.Exists(path))
            {
                throw new FileNotFoundException("Файл отчёта не найден: " + path, path);
            }

            // The stream is closed right after loading; all later work uses the in-memory
            // XDocument.
            XDocument document;
            using (FileStream stream = File.OpenRead(path))
            {
                document = XDocument.Load(stream);
            }
            XElement root = document.Root;
            if (root == null)
            {
                throw new InvalidDataException("Пустой XML-отчёт.");
            }

            ClashReport report = new ClashReport
            {
                Source = ClashSource.Xml,
                SourcePath = path,
                Title = Path.GetFileNameWithoutExtension(path)
            };

            // Shared by every object in the file; the case-insensitive comparer merges names that
            // differ only in case.
            HashSet<string> unresolved = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            bool anyId = false;
            // Read once so a batchtest without its own units attribute inherits the root one; both
            // may be null, and null is then passed to ClashUnits as is.
            string globalUnits = (string)root.Attribute("units");

            // Descendants, not Elements, so batch tests and clash tests are found at any depth.
            foreach (XElement batch in root.Descendants("batchtest"))
            {
                string units = (string)batch.Attribute("units") ?? globalUnits;
                // Factors are taken per batch, so tests in different batches can carry different
                // units.
                double toFeet = ClashUnits.ToFeetFactor(units);
                double toMm = ClashUnits.ToMmFactor(units);

                foreach (XElement test in batch.Descendants("clashtest"))
                {
                    ClashTest clashTest = new ClashTest
                    {
                        Name = (string)test.Attribute("name") ?? "Без имени",
                        TestType = (string)test.Attribute("test_type"),
                        Status = (string)test.Attribute("status")
                    };

                    // Descendants also reaches results nested inside clashgroup elements;
                    // GroupPath recovers that nesting.
                    foreach (XElement result in test.Descendants("clashresult"))
                    {
                        ClashItem item = ReadResult(result, clashTest.Name, toFeet, toMm, unresolved);
                        item.GroupName = GroupPath(result, test);
                        // One id on either side of any single result is enough to suppress the
                        // unresolved name list.
                        if (item.FirstParticipant.ElementId.HasValue || item.SecondParticipant.ElementId.HasValue)
                        {
                            anyId = true;
                        }
                        clashTest.Items.Add(item);
                    }
                    report.Tests.Add(clashTest);
                }
            }

            if (!anyId)
            {
                // Sorted alphabetically and capped at 30 names; when any id was found this stays
                // unset.
                report.UnresolvedTagNames = unresolved.OrderBy(n => n).Take(30).ToList();
            }
            return report;
        }

        /// <summary>Группа Navisworks, в которую вложен результат (пусто — если вложен прямо в тест).</summary>
        static string GroupPath(XElement result, XElement test)
        {
            // Walks from the result's parent up to the test, collecting non-blank clashgroup names
            // innermost first; other element kinds along the way are skipped.
            List<string> names = new List<string>();
            XElement parent = result.Parent;
            while (parent != null && !ReferenceEquals(parent, test))
            {
                if (parent.Name == "clashgroup")
                {
                    string name = (string)parent.Attribute("name");
                    if (!string.IsNullOrWhiteSpace(name))
                    {
                        names.Add(name.Trim());
                    }
                }
                parent = parent.Parent;
            }
            // Reversed so the outermost group comes first: test > group A > group B > result gives
            // "A / B"; a result directly under the test gives an empty string.
            names.Reverse();
            return string.Join(" / ", names);
        }

        /// <summary>
        /// Builds one item from a clashresult element; missing attributes and elements leave the
        /// matching fields null.
        /// </summary>
        static ClashItem ReadResult(
            XElement node,
            string testName,
            double toFeet,
            double toMm,
            ISet<string> unresolved)
        {
            ClashItem item = new ClashItem
            {
                TestName = testName,
                Name = (string)node.Attribute("name"),
                Guid = (string)node.Attribute("guid"),
                SourceStatus = (string)node.Attribute("status"),
                Description = (string)node.Element("description"),
                GridLocation = (string)node.Element("gridlocation")
            };

            // Distance is stored only when it parses, converted to millimetres with the batch's
            // factor.
            double? distance = ParseDouble((string)node.Attribute("distance"));
            if (distance.HasValue)
            {
                item.DistanceMm = distance.Value * toMm;
            }

            XElement point = node.Element("clashpoint");
            XElement pos = point != null ? point.Element("pos3f") : null;
            // The point is kept only when all three coordinates parse; a partial point leaves
            // HasPoint false and the coordinates untouched. Coordinates are converted to feet.
            if (pos != null)
            {
                double? x = ParseDouble((string)pos.Attribute("x"));
                double? y = ParseDouble((string)pos.Attribute("y"));
                double? z = ParseDouble((string)pos.Attribute("z"));
                if (x.HasValue && y.HasValue && z.HasValue)
                {
                    item.HasPoint = true;
                    item.PointX = x.Value * toFeet;
                    item.PointY = y.Value * toFeet;
                    item.PointZ = z.Value * toFeet;
                }
            }

            item.CreatedAt = ReadDate(node.Element("createddate"));

            XElement objects = node.Element("clashobjects");
            if (objects != null)
            {
                // Only the first two clashobject elements are read, in document order; further
                // ones are ignored, and a result with one object leaves the second participant as
                // it was created.
                List<XElement> nodes = objects.Elements("clashobject").ToList();
                if (nodes.Count > 0)
                {
                    ReadObject(nodes[0], item.FirstParticipant, unresolved);
                }
                if (nodes.Count > 1)
                {
                    ReadObject(nodes[1], item.SecondParticipant, unresolved);
                }
            }

            return item;
        }

        /// <summary>
        /// Fills one participant from a clashobject element and, when no id can be found, adds each
        /// of its non-empty property names to unresolved.
        /// </summary>
        static void ReadObject(XElement node, ClashParticipant target, ISet<string> unresolved)
        {
            target.Layer = (string)node.Element("layer");

            // Object attributes come before smart tags, and this order decides which matching
            // property wins.
            List<KeyValuePair<string, string>> properties = new List<KeyValuePair<string, string>>();
            foreach (XElement attribute in node.Elements("objectattribute"))
            {
                properties.Add(Pair(attribute));
            }
            XElement smart = node.Element("smarttags");
            if (smart != null)
            {
                foreach (XElement tag in smart.Elements("smarttag"))
                {
                    properties.Add(Pair(tag));
                }
            }

            foreach (KeyValuePair<string, string> pair in properties)
            {
                if (string.IsNullOrEmpty(pair.Key))
                {
                    continue;
                }
                // The first matching property whose value parses to a positive number sets the id;
                // a match with an unparsable value does not stop later matches from being tried.
                if (!target.ElementId.HasValue && Matches(pair.Key, ElementIdNames))
                {
                    target.ElementId = ParseId(pair.Value);
                }
                // FileNameOf returns null for blank values, so a blank match still lets a later
                // property set the file.
                if (string.IsNullOrEmpty(target.SourceFile) && Matches(pair.Key, SourceFileNames))
                {
                    target.SourceFile = FileNameOf(pair.Value);
                }
            }

            // Запасной вариант: первое свойство с похожим на идентификатор именем и числовым значением.
            if (!target.ElementId.HasValue)
            {
                foreach (KeyValuePair<string, string> pair in properties)
                {
                    // LooksLikeIdName works on whole words, so it catches names such as "Revit Id"
                    // that contain none of the ElementIdNames, without matching words like "Guid".
                    if (LooksLikeIdName(pair.Key))
                    {
                        long? id = ParseId(pair.Value);
                        if (id.HasValue)
                        {
                            target.ElementId = id;
                            break;
                        }
                    }
                }
            }

            XElement path = node.Element("pathlink");
            // Blank path nodes are dropped before use.
            List<string> pathNodes = path != null
                ? path.Elements("node").Select(n => (string)n).Where(s => !string.IsNullOrWhiteSpace(s)).ToList()
                : new List<string>();
            if (pathNodes.Count > 0)
            {
                // The last path node, the deepest in the hierarchy, becomes the participant name.
                target.Name = pathNodes[pathNodes.Count - 1];
                if (string.IsNullOrEmpty(target.SourceFile))
                {
                    // Searched from the end, so the model file nearest the object wins over an
                    // outer one, e.g. an .rvt listed under an .nwd.
                    for (int i = pathNodes.Count - 1; i >= 0; i--)
                    {
                        if (IsModelFile(pathNodes[i]))
                        {
                            target.SourceFile = FileNameOf(pathNodes[i]);
                            break;
                        }
                    }
                }
            }

            // Runs after every fallback, so only objects still without any id add their names.
            if (!target.ElementId.HasValue)
            {
                foreach (KeyValuePair<string, string> pair in properties)
                {
                    if (!string.IsNullOrEmpty(pair.Key))
                    {
                        unresolved.Add(pair.Key);
                    }
                }
            }
        }

        /// <summary>
        /// A missing name or value element gives a null key or value; callers skip null keys.
        /// </summary>
        static KeyValuePair<string, string> Pair(XElement node)
        {
            return new KeyValuePair<string, string>(
                (string)node.Element("name"),
                (string)node.Element("value"));
        }

        /// <summary>
        /// Case-insensitive containment test of each candidate inside name; name must not be null,
        /// which ReadObject ensures by skipping empty keys first.
        /// </summary>
        static bool Matches(string name, string[] candidates)
        {
            foreach (string candidate in candidates)
            {
                if (name.IndexOf(candidate, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Splits name into runs of letters and tests each run; digits, spaces and punctuation all
        /// act as separators. Example: "Revit_Id" gives the words "Revit" and "Id", and "Id"
        /// matches.
        /// </summary>
        static bool LooksLikeIdName(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return false;
            }
            int start = 0;
            // The loop runs one step past the end so the final word is checked too.
            for (int i = 0; i <= name.Length; i++)
            {
                if (i < name.Length && char.IsLetter(name[i]))
                {
                    continue;
                }
                if (i > start)
                {
                    string word = name.Substring(start, i - start);
                    // Exact match for the short words, prefix match for the long ones, so
                    // "Идентификатора" and "ElementIdValue" also count.
                    if (word.Equals("id", StringComparison.OrdinalIgnoreCase)
                        || word.Equals("ид", StringComparison.OrdinalIgnoreCase)
                        || word.StartsWith("идентификатор", StringComparison.OrdinalIgnoreCase)
                        || word.StartsWith("elementid", StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
                start = i + 1;
            }
            return false;
        }

        static bool IsModelFile(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return false;
            }
            foreach (string extension in ModelExtensions)
            {
                if (value.EndsWith(extension, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Reduces a path to its file name; if Path.GetFileName throws on the value, the trimmed
        /// value is returned unchanged.
        /// </summary>
        static string FileNameOf(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }
            try
            {
                return Path.GetFileName(value.Trim());
            }
            catch
            {
                return value.Trim();
            }
        }

        /// <summary>
        /// Accepts only positive whole numbers in invariant format; zero, negatives, fractions and
        /// text all give null.
        /// </summary>
        static long? ParseId(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }
            long id;
            if (!long.TryParse(value.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out id) || id <= 0)
            {
                return null;
            }
            return id;
        }

        static double? ParseDouble(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }
            double result;
            // Commas become dots so both decimal separators parse; a value holding both, such as
            // "1,234.5", then fails and yields null.
            if (!double.TryParse(value.Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out result))
            {
                return null;
            }
            return result;
        }

        /// <summary>
        /// Builds a date from the year, month, day, hour, minute and second attributes of the date
        /// child; a missing or non-positive year, month or day gives null, and missing time parts
        /// become 0.
        /// </summary>
        static DateTime? ReadDate(XElement holder)
        {
            XElement date = holder != null ? holder.Element("date") : null;
            if (date == null)
            {
                return null;
            }
            try
            {
                int year = ParseInt(date.Attribute("year"));
                int month = ParseInt(date.Attribute("month"));
                int day = ParseInt(date.Attribute("day"));
                if (year <= 0 || month <= 0 || day <= 0)
                {
                    return null;
                }
                // Out-of-range values such as month 13 or hour 25 make the constructor throw, and
                // the catch turns that into null.
                return new DateTime(year, month, day,
                    ParseInt(date.Attribute("hour")),
                    ParseInt(date.Attribute("minute")),
                    ParseInt(date.Attribute("second")));
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Missing or unparsable attributes read as 0, which ReadDate treats as absent for the date
        /// parts.
        /// </summary>
        static int ParseInt(XAttribute attribute)
        {
            int value;
            if (attribute == null || !int.TryParse((((string)attribute) ?? string.Empty).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
            {
                return 0;
            }
            return value;
        }
    }
}

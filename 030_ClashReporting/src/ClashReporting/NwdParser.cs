/*
 * Builds ClashReport objects from two sources: a streamed XML clash export read by ReportReader,
 * and MySQL tables read by ReportDatabase. ReportReader walks the XML with one forward-only
 * XmlReader. As it goes, it tracks the current test, a stack of open group names and the active
 * unit factors, and it passes each clash result subtree to ReadClashResult and ReadClashObject.
 * Those pick element IDs through FindElementId and ElementIdRank. ReportDatabase opens one
 * connection per call through OpenConnection, which shares a process-wide cache of servers that
 * needed public key retrieval. BuildReport creates tests from the selected summaries, loads a
 * capped set of results, then attaches participants in batches, and like the XML path it returns
 * the full result count apart from the loaded items.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using MySqlConnector;
using Strings;
using AlraDex.Core.Db;

namespace ClashReporting
{
    /// <summary>
    /// Prečíta Navisworks clash report (XML) do modelu ClashReport len cez System.Xml.
    /// Streamovaný XmlReader – clash výsledky sa načítavajú po jednom.
    /// </summary>
    public static class ReportReader
    {
        // Názvy stĺpcov s ID prvku, v poradí preferencie.
        private static readonly string[] ElementIdNames =
        {
            "id", "i_d", "codeId", "elementId", "IdValue", "IdLong", "ItemId",
        };

        // Ak názov stĺpca obsahuje niektoré z týchto slov, nesie ID z iného systému a ako ID prvku
        // sa nepoužije.
        private static readonly string[] ForeignIdWords =
        {
            StringTable.GetString440(), StringTable.GetString441(), StringTable.GetString442(), StringTable.GetString443(),
            StringTable.GetString444(), StringTable.GetString445(), StringTable.GetString446(), StringTable.GetString447(),
            StringTable.GetString448(), StringTable.GetString449(), StringTable.GetString450(), StringTable.GetString451(),
            StringTable.GetString452(), StringTable.GetString453(), StringTable.GetString454(), StringTable.GetString455(),
            StringTable.GetString456(), StringTable.GetString457(), StringTable.GetString458(), StringTable.GetString459(),
            StringTable.GetString460(), StringTable.GetString461(), StringTable.GetString462(), StringTable.GetString463(),
            StringTable.GetString464(), StringTable.GetString465(), "guid", StringTable.GetString466(),
            StringTable.GetString467(), StringTable.GetString468(),
        };

        // Stĺpce so zdrojovým súborom modelu.
        private static readonly string[] SourceFileNames =
        {
            "Filename", "FileName", "Filepath", "FilePath", "SourceFile", "sourcefile", "Path",
        };

        // Prípony modelových súborov – komponent cesty s takou príponou je zdrojový súbor prvku.
        private static readonly string[] ModelExtensions =
        {
            ".nwc", ".nwd", ".ifc", ".dwg", ".rvt", ".nwf",
        };

        /// <summary>
        /// Reads the whole file with no result limit and discards the total count.
        /// </summary>
        public static ClashReport LoadReport(string path)
        {
            return ParseReport(path, 0, out _);
        }

        /// <summary>
        /// Číta až <paramref name="elementLimit"/> clash výsledkov (0 = bez limitu) a do
        /// <paramref name="totalElements"/> vráti ich skutočný počet.
        /// </summary>
        public static ClashReport ParseReport(string path, int elementLimit, out int totalElements)
        {
            totalElements = 0;
            if (string.IsNullOrWhiteSpace(path))
                throw new ArgumentException("Cesta k súboru nie je zadaná.");
            if (!File.Exists(path))
                throw new FileNotFoundException("XML súbor nebol nájdený: " + path, path);

            // The title defaults to the file name without extension, e.g. "Tower_B.xml" gives
            // "Tower_B".
            ClashReport report = new ClashReport { Source = ExportFormat.Xml, SourcePath = path, Title = Path.GetFileNameWithoutExtension(path) };
            // Case-insensitive set of property names from participants whose ID could not be
            // found; it is reported only if no participant in the whole file has an ID.
            var unresolvedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            bool payloadResolved = false;
            bool sawReport = false;
            // With DTDs ignored and no resolver set, external entities are not fetched. Comments,
            // processing instructions and whitespace nodes are dropped, so the loop sees mostly
            // elements and end elements.
            var settings = new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Ignore,
                XmlResolver = null,
                IgnoreComments = true,
                IgnoreProcessingInstructions = true,
                IgnoreWhitespace = true,
            };
            // Unit string taken from the first element; it is restored whenever a units-overriding
            // element closes.
            string currentTestSource = null;   // jednotky z koreňového elementu
            double feetPerUnit = 1;            // jednotky → stopy (poloha bodu)
            double mmPerUnit = 1;              // jednotky → mm (vzdialenosť)
            ClashTest currentTest = null;
            // Stack of the currently open group names inside a test; pushed on start tags, popped
            // on end tags, cleared at each test boundary.
            var groups = new List<string>();
            using (FileStream stream = File.OpenRead(path))
            using (XmlReader reader = XmlReader.Create(stream, settings))
            {
                // Tells the loop whether to call Read before looking at the current node. After
                // Skip or ReadFrom the reader already sits on the next unprocessed node, so
                // calling Read again would lose that node.
                bool advanced = true;
                while (advanced ? reader.Read() : true)
                {
                    advanced = true;
                    if (reader.NodeType == XmlNodeType.Element)
                    {
                        // The first element of the document is taken as the report root. Its
                        // sourceFile attribute supplies the default units, and continue moves on
                        // with a normal Read.
                        if (!sawReport)
                        {
                            sawReport = true;
                            currentTestSource = reader.GetAttribute("sourceFile");
                            ApplyUnits(currentTestSource, out feetPerUnit, out mmPerUnit);
                            continue;
                        }
                        string name = reader.LocalName;
                        // Element that overrides units for its subtree; without its own sourceFile
                        // attribute it falls back to the root units, and its end tag restores
                        // them.
                        if (name == StringTable.GetString393())
                        {
                            ApplyUnits(reader.GetAttribute("sourceFile") ?? currentTestSource, out feetPerUnit, out mmPerUnit);
                        }
                        else if (name == "clashtest")
                        {
                            // A missing name defaults to "Clash"; type and status stay null when
                            // absent.
                            currentTest = new ClashTest
                            {
                                Name = reader.GetAttribute("name") ?? "Clash",
                                TestType = reader.GetAttribute("testType"),
                                Status = reader.GetAttribute("status"),
                            };
                            // Clearing here keeps groups from an earlier test out of this one.
                            groups.Clear();
                            report.Tests.Add(currentTest);
                            // A self-closing test produces no EndElement, so the current test is
                            // cleared right away; the test stays in report.Tests with no items.
                            if (reader.IsEmptyElement)
                                currentTest = null;
                        }
                        else if (name == StringTable.GetString395())
                        {
                            // Only non-empty group elements are pushed, because a self-closing one
                            // gets no EndElement to pop it. Blank names are pushed as empty
                            // strings so each later pop still matches its push.
                            if (currentTest != null && !reader.IsEmptyElement)
                                groups.Add((reader.GetAttribute("name") ?? string.Empty).Trim());
                        }
                        else if (name == "clashresult")
                        {
                            // Results outside any test are neither counted nor read.
                            if (currentTest != null)
                            {
                                totalElements++;
                                // With elementLimit 100, results 1 to 100 are parsed and result
                                // 101 onward only increments totalElements; 0 or a negative limit
                                // disables the cap.
                                if (elementLimit > 0 && totalElements > elementLimit)
                                {
                                    // Limit dosiahnutý: podstrom sa preskočí, výsledky sa ďalej len rátajú.
                                    reader.Skip();
                                    advanced = false;
                                }
                                else
                                {
                                    // Only this result's subtree becomes an XElement, so memory
                                    // grows with one result rather than with the whole file.
                                    XElement el = (XElement)XNode.ReadFrom(reader);
                                    advanced = false;   // ReadFrom posunul reader za koniec elementu
                                    ClashResult res = ReadClashResult(el, currentTest.Name, feetPerUnit, mmPerUnit, unresolvedNames);
                                    // Empty group names are dropped from the path, e.g. open
                                    // groups "Level 1", "" and "Ducts" give "Level 1/Ducts"; with
                                    // no open group the name is an empty string.
                                    res.GroupName = string.Join("/", groups.Where(g => g.Length > 0));
                                    // One resolved ID anywhere in the file is enough to suppress
                                    // the unresolved-name list.
                                    if (res.FirstParticipant.ElementId.HasValue || res.SecondParticipant.ElementId.HasValue)
                                        payloadResolved = true;
                                    currentTest.Items.Add(res);
                                }
                            }
                        }
                    }
                    else if (reader.NodeType == XmlNodeType.EndElement)
                    {
                        string name = reader.LocalName;
                        if (name == StringTable.GetString395())
                        {
                            // The count check keeps an end tag without a matching push from
                            // throwing.
                            if (currentTest != null && groups.Count > 0)
                                groups.RemoveAt(groups.Count - 1);
                        }
                        else if (name == "clashtest")
                        {
                            // With no current test, results met before the next clashtest starts
                            // are ignored.
                            currentTest = null;
                            groups.Clear();
                        }
                        else if (name == StringTable.GetString393())
                        {
                            ApplyUnits(currentTestSource, out feetPerUnit, out mmPerUnit);  // späť jednotky koreňového elementu
                        }
                    }
                }
            }

            // Reached only when the reader saw no element at all.
            if (!sawReport)
                throw new InvalidDataException("Súbor nevyzerá ako Navisworks clash report (chýba koreňový element <exchange>).");

            if (!payloadResolved)
            {
                // Žiadny prvok nemá ID → zoznam názvov stĺpcov pre hlásenie.
                report.UnresolvedTagNames = unresolvedNames.OrderBy(n => n).Take(30).ToList();
            }

            return report;
        }

        /// <summary>
        /// Both factors come from the same unit string; what an unknown or null string yields is up
        /// to LengthConverter.
        /// </summary>
        private static void ApplyUnits(string units, out double feetPerUnit, out double mmPerUnit)
        {
            feetPerUnit = LengthConverter.FeetPerUnit(units);
            mmPerUnit = LengthConverter.MillimetresPerUnit(units);
        }

        private static ClashResult ReadClashResult(XElement node, string testName, double feetPerUnit, double mmPerUnit, ISet<string> unresolvedNames)
        {
            // Every field is optional: a missing attribute or child element leaves the matching
            // string null.
            var res = new ClashResult { TestName = testName };
            res.Name = (string)node.Attribute("name");
            res.Guid = (string)node.Attribute("guid");
            res.SourceStatus = (string)node.Attribute("status");
            res.Description = (string)node.Element("description");
            res.GridLocation = (string)node.Element("gridlocation");
            // Distance is stored in millimetres, e.g. a raw "-0,025" parses as -0.025 and, with
            // mmPerUnit 1000, becomes -25.
            double? distance = ParseDouble((string)node.Attribute("distance"));
            if (distance.HasValue)
                res.DistanceMm = distance.Value * mmPerUnit;

            XElement pointEl = node.Element("clashpoint");
            XElement posEl = pointEl != null ? pointEl.Element("pos3f") : null;
            if (posEl != null)
            {
                // A point is kept only when all three coordinates parse; otherwise HasPoint stays
                // false and the coordinates keep their defaults.
                double? x = ParseDouble((string)posEl.Attribute("x"));
                double? y = ParseDouble((string)posEl.Attribute("y"));
                double? z = ParseDouble((string)posEl.Attribute("z"));
                if (x.HasValue && y.HasValue && z.HasValue)
                {
                    res.HasPoint = true;
                    // Point coordinates are converted to feet, not millimetres, using the factor
                    // for the currently active units.
                    res.PointX = x.Value * feetPerUnit;
                    res.PointY = y.Value * feetPerUnit;
                    res.PointZ = z.Value * feetPerUnit;
                }
            }

            res.CreatedAt = ReadClashTime(node.Element("createdAt"));

            XElement clashObjs = node.Element("clashobjects");
            if (clashObjs != null)
            {
                // Only the first two clash objects are used, as first and second participant, and
                // any further ones are ignored. When there are fewer than two, the missing
                // participant is left untouched.
                List<XElement> objs = clashObjs.Elements("clashobject").ToList();
                if (objs.Count > 0) ReadClashObject(objs[0], res.FirstParticipant, unresolvedNames);
                if (objs.Count > 1) ReadClashObject(objs[1], res.SecondParticipant, unresolvedNames);
            }

            return res;
        }

        private static void ReadClashObject(XElement obj, ClashElement dest, ISet<string> unresolvedNames)
        {
            dest.Layer = (string)obj.Element("Layer");

            // Direct ClashProperty entries go into the list before ObjectProperty entries under
            // objectattribute. On an ID rank tie a ClashProperty therefore wins, because
            // FindElementId keeps the first column of each rank.
            var pairs = new List<KeyValuePair<string, string>>();
            foreach (XElement prop in obj.Elements("ClashProperty"))
                pairs.Add(ReadClashProperty(prop));
            XElement objAttr = obj.Element("objectattribute");
            if (objAttr != null)
                foreach (XElement prop in objAttr.Elements("ObjectProperty"))
                    pairs.Add(ReadClashProperty(prop));

            // The ID comes from the best-ranked name that has a positive integer value, taken
            // across both property lists.
            dest.ElementId = FindElementId(pairs);

            foreach (KeyValuePair<string, string> p in pairs)
            {
                // The first property whose name contains any SourceFileNames entry
                // (case-insensitive substring) sets the source file. A blank value yields null, so
                // a later match can still fill it.
                if (!string.IsNullOrEmpty(p.Key) && string.IsNullOrEmpty(dest.SourceFile) && Contains(p.Key, SourceFileNames))
                    dest.SourceFile = CleanSourceFile(p.Value);
            }

            // Selection path – posledný komponent je názov prvku; ak zdrojový súbor ešte chýba,
            // hľadá sa v ceste komponent s modelovou príponou.
            XElement selPath = obj.Element("selectionpath");
            // Blank path nodes are dropped before the last remaining one is taken as the element
            // name.
            List<string> pathItems = selPath != null
                ? selPath.Elements("pathnode").Select(n => (string)n).Where(n => !string.IsNullOrWhiteSpace(n)).ToList()
                : new List<string>();
            if (pathItems.Count > 0)
            {
                dest.Name = pathItems[pathItems.Count - 1];
                if (string.IsNullOrEmpty(dest.SourceFile))
                {
                    // The search runs from the deepest node upward, so the innermost model file
                    // wins, e.g. nodes "Site.nwf", "Mech.nwc", "Duct 12" give "Mech.nwc".
                    for (int i = pathItems.Count - 1; i >= 0; i--)
                    {
                        if (EndsWithModelExtension(pathItems[i]))
                        {
                            dest.SourceFile = CleanSourceFile(pathItems[i]);
                            break;
                        }
                    }
                }
            }

            // Ak sa ID nenašlo, zapamätaj si názvy stĺpcov.
            if (!dest.ElementId.HasValue)
            {
                // Every non-empty property name of an unresolved participant goes into the shared
                // set, which deduplicates across the whole file ignoring case.
                foreach (KeyValuePair<string, string> p in pairs)
                {
                    if (!string.IsNullOrEmpty(p.Key))
                        unresolvedNames.Add(p.Key);
                }
            }
        }

        private static KeyValuePair<string, string> ReadClashProperty(XElement prop)
        {
            // A missing name or value child becomes null, which ranking and parsing then treat as
            // unusable.
            return new KeyValuePair<string, string>((string)prop.Element("name"), (string)prop.Element("value"));
        }

        /// <summary>
        /// Vyberie kladné ID zo stĺpca s najlepším (najnižším) poradím podľa ElementIdRank.
        /// </summary>
        public static long? FindElementId(IEnumerable<KeyValuePair<string, string>> pairs)
        {
            if (pairs == null)
                return null;
            // Ranks are compared strictly, so among columns of equal rank the first one with a
            // valid value is kept. A better-ranked column whose value is not a positive integer is
            // passed over, and a worse one can still supply the ID. For example, assuming no word
            // of either name is a foreign word, "id"="abc" (rank 0) is skipped and "ItemId"="512"
            // (rank 6) yields 512.
            long? best = null;
            int bestRank = int.MaxValue;
            foreach (KeyValuePair<string, string> p in pairs)
            {
                int rank = ElementIdRank(p.Key);
                if (rank < 0 || rank >= bestRank)
                    continue;
                long? v = ParseLong(p.Value);
                if (v.HasValue)
                {
                    best = v;
                    bestRank = rank;
                }
            }
            return best;
        }

        /// <summary>
        /// 0 až n-1 = presná zhoda s názvom ID stĺpca, n až 2n-1 = názov ho obsahuje, 2n = modelový ID stĺpec,
        /// -1 = nepoužiteľný stĺpec (prázdny názov alebo slovo, ktoré označuje ID z iného systému).
        /// </summary>
        public static int ElementIdRank(string name)
        {
            // Null, empty or whitespace names are unusable.
            if (string.IsNullOrWhiteSpace(name))
                return -1;
            string key = name.Trim();
            // The foreign-word test runs first, so "Guid_Id" splits into "Guid" and "Id" and is
            // rejected even though "Id" alone would match. Words does not split camel case, so
            // "ObjectGuid" is compared as one whole word.
            foreach (string w in Words(key))
            {
                foreach (string f in ForeignIdWords)
                {
                    if (string.Equals(w, f, StringComparison.OrdinalIgnoreCase))
                        return -1;
                }
            }
            // Exact matches ignore case and return the list index, e.g. "ID" gives 0 and "ItemId"
            // gives 6.
            for (int i = 0; i < ElementIdNames.Length; i++)
            {
                if (string.Equals(key, ElementIdNames[i], StringComparison.OrdinalIgnoreCase))
                    return i;
            }
            for (int i = 0; i < ElementIdNames.Length; i++)
            {
                // The name must stand as a separate word or camel-case part, so "Width" or "Grid"
                // does not match "id"; the order of ElementIdNames decides which one wins.
                if (ContainsNameAsWord(key, ElementIdNames[i]))
                    return ElementIdNames.Length + i;
            }
            // Only names containing no ID name as a word reach this point. With seven
            // ElementIdNames, a model ID column ranks 14, below every exact match (0 to 6) and
            // every contained match (7 to 13).
            if (!IsModelIdColumn(key))
                return -1;
            return 2 * ElementIdNames.Length;
        }

        private static bool ContainsNameAsWord(string key, string name)
        {
            // A hit must start at a word or camel-case boundary and end at one. In "ElementId" the
            // match of "id" at 7 follows lowercase 't' before uppercase 'I' and ends the string,
            // so it counts. In "Width" the match at 1 follows the non-lowercase letter 'W', so it
            // fails.
            int idx = key.IndexOf(name, StringComparison.OrdinalIgnoreCase);
            while (idx >= 0)
            {
                int end = idx + name.Length;
                bool startOk = idx == 0 || !char.IsLetter(key[idx - 1]) || (char.IsLower(key[idx - 1]) && char.IsUpper(key[idx]));
                bool endOk = end >= key.Length || !char.IsLetter(key[end]) || (char.IsLower(key[end - 1]) && char.IsUpper(key[end]));
                if (startOk && endOk)
                    return true;
                // Searching again from idx+1 lets a later occurrence succeed after an earlier one
                // fails. In "Grid Id" the hit at 2 fails after 'r', while the hit at 5 follows a
                // space and reaches the end.
                idx = key.IndexOf(name, idx + 1, StringComparison.OrdinalIgnoreCase);
            }
            return false;
        }

        /// <summary>
        /// Slová názvu – oddeľovačom je každý znak, ktorý nie je písmeno.
        /// </summary>
        private static List<string> Words(string name)
        {
            // Digits, spaces, underscores and punctuation all split, e.g. "Elem_ID2x" gives
            // "Elem", "ID", "x". Consecutive separators add no empty words because of the i >
            // start check.
            var words = new List<string>();
            int start = 0;
            for (int i = 0; i <= name.Length; i++)
            {
                if (i >= name.Length || !char.IsLetter(name[i]))
                {
                    if (i > start) words.Add(name.Substring(start, i - start));
                    start = i + 1;
                }
            }
            return words;
        }

        /// <summary>
        /// Plain case-insensitive substring test; callers pass a non-empty value.
        /// </summary>
        private static bool Contains(string value, string[] patterns)
        {
            foreach (string p in patterns)
            {
                if (value.IndexOf(p, StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Modelový ID stĺpec – obsahuje slovo "Element" alebo "Internal", alebo slovo začínajúce na "Elem" či "Mod".
        /// </summary>
        private static bool IsModelIdColumn(string name)
        {
            // Prefix tests apply to whole words, so "ElementNumber" and "Model" qualify, while
            // "SubModel" does not.
            if (string.IsNullOrEmpty(name))
                return false;
            foreach (string w in Words(name))
            {
                if (w.Equals("Element", StringComparison.OrdinalIgnoreCase)
                    || w.Equals("Internal", StringComparison.OrdinalIgnoreCase)
                    || w.StartsWith("Elem", StringComparison.OrdinalIgnoreCase)
                    || w.StartsWith("Mod", StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }
        private static bool EndsWithModelExtension(string value)
        {
            // Case-insensitive suffix test, e.g. "Mech.NWC" matches.
            if (string.IsNullOrEmpty(value))
                return false;
            foreach (string ext in ModelExtensions)
            {
                if (value.EndsWith(ext, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Hodnota často nesie celú cestu – ponechá sa len názov súboru.
        /// </summary>
        private static string CleanSourceFile(string value)
        {
            // Blank input yields null so the caller's empty check still lets another source fill
            // the field. GetFileName keeps the text after the last directory separator, e.g.
            // "C:\Models\Mech.nwc" gives "Mech.nwc"; if it throws, the trimmed value is kept
            // whole.
            if (string.IsNullOrWhiteSpace(value))
                return null;
            try { return Path.GetFileName(value.Trim()); } catch { return value.Trim(); }
        }

        private static long? ParseLong(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return null;
            long v;
            // Only positive integers count as IDs, so "0", "-5" and "12.0" all give null.
            if (long.TryParse(value.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out v) && v > 0)
                return v;
            return null;
        }

        private static double? ParseDouble(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return null;
            double v;
            // Commas become dots, so "12,5" parses as 12.5 under the invariant culture. A value
            // that holds both a grouping and a decimal separator, such as "1,234.5", becomes
            // "1.234.5" and yields null.
            if (double.TryParse(value.Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out v))
                return v;
            return null;
        }

        private static DateTime? ReadClashTime(XElement createdAt)
        {
            // No createdAt element or no time child means no timestamp.
            XElement time = createdAt != null ? createdAt.Element("time") : null;
            if (time == null)
                return null;
            try
            {
                int day = ReadInt(time.Attribute("day"));
                int month = ReadInt(time.Attribute("month"));
                int year = ReadInt(time.Attribute("year"));
                // Missing or unparsable parts read as 0, so a date lacking day, month or year is
                // rejected. Missing hour, minute or second default to 0. Out-of-range values such
                // as month 13 make the DateTime constructor throw, and the catch turns that into
                // null.
                if (day <= 0 || month <= 0 || year <= 0)
                    return null;
                int hour = ReadInt(time.Attribute("hour"));
                int minute = ReadInt(time.Attribute("minute"));
                int second = ReadInt(time.Attribute("second"));
                return new DateTime(year, month, day, hour, minute, second);
            }
            catch
            {
                return null;
            }
        }

        private static int ReadInt(XAttribute attr)
        {
            int value;
            // Returns 0 for a missing or unparsable attribute, so callers cannot tell a real 0
            // from an absent value.
            if (attr != null && int.TryParse(((string)attr ?? string.Empty).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
                return value;
            return 0;
        }

    }

    /// <summary>
    /// Načítanie projektov, záznamov a ich clash testov z MySQL a zloženie ClashReport z uložených výsledkov.
    /// </summary>
    public static class ReportDatabase
    {
        // Servery, pre ktoré treba AllowPublicKeyRetrieval (zistené pri prvom pripojení).
        private static readonly ConcurrentDictionary<string, bool> KeyRetrieval = new ConcurrentDictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// A null password becomes empty. The connect timeout is 8 seconds and the command timeout
        /// 120. SSL is used when the server offers it.
        /// </summary>
        private static string BuildConnectionString(DbSettings settings, bool allowPublicKeyRetrieval)
        {
            var b = new MySqlConnectionStringBuilder
            {
                Server = settings.Host,
                Port = (uint)settings.Port,
                UserID = settings.User,
                Password = settings.Password ?? string.Empty,
                Database = settings.Database,
                ConnectionTimeout = 8,
                DefaultCommandTimeout = 120,
                SslMode = MySqlSslMode.Preferred,
                AllowPublicKeyRetrieval = allowPublicKeyRetrieval,
            };
            return b.ConnectionString;
        }

        private static MySqlConnection OpenConnection(DbSettings settings)
        {
            // The cache key joins host, port and user with a control character as separator, so
            // differently split values cannot form the same key.
            string server = settings.Host + "\x1f" + settings.Port.ToString() + "\x1f" + settings.User;
            // Once a server needed public key retrieval, later connections with the same key
            // enable it from the start and skip the failing first attempt.
            bool knownNoSsl = KeyRetrieval.ContainsKey(server);
            MySqlConnection conn = new MySqlConnection(BuildConnectionString(settings, knownNoSsl));
            try
            {
                conn.Open();
                return conn;
            }
            catch (MySqlException ex) when (!knownNoSsl && IsPluginAuthError(ex))
            {
                // Only the first authentication-method failure for a server not yet cached is
                // retried. The key is recorded before the retry, so it stays cached even if the
                // retry also fails.
                conn.Dispose();
                KeyRetrieval[server] = true;
                MySqlConnection retry = new MySqlConnection(BuildConnectionString(settings, true));
                // A failed retry disposes its own connection and rethrows that exception.
                try { retry.Open(); }
                catch { retry.Dispose(); throw; }
                return retry;
            }
            catch
            {
                // Every other failure disposes the connection before rethrowing.
                conn.Dispose();
                throw;
            }
        }

        private static bool IsPluginAuthError(MySqlException ex)
        {
            // Detection is a case-insensitive substring match on the exception message.
            return ex.Message != null
                && ex.Message.IndexOf("Authentication method", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        public static List<ProjectSnapshot> LoadProjects(DbSettings settings)
        {
            var list = new List<ProjectSnapshot>();
            // Each loader opens its own connection and disposes it, with its command and reader,
            // before returning.
            using (MySqlConnection conn = OpenConnection(settings))
            using (MySqlCommand cmd = new MySqlCommand(StringTable.GetString487(), conn))
            using (MySqlDataReader r = cmd.ExecuteReader())
            {
                while (r.Read())
                {
                    // Columns by position: 0 id, 1 name, 2 last capture time, 3 last total. A null
                    // time becomes DateTime.MinValue and a null total becomes 0; column 0 is read
                    // with GetInt32, which expects a non-null value.
                    list.Add(new ProjectSnapshot
                    {
                        ProjectId = r.GetInt32(0),
                        ProjectName = ReadString(r, 1),
                        LastCaptured = ReadDateTime(r, 2) ?? DateTime.MinValue,
                        LastTotal = ReadInt(r, 3),
                    });
                }
            }
            return list;
        }

        public static List<CaptureSnapshot> LoadCaptures(DbSettings settings, int projectId, int limit = 100)
        {
            var list = new List<CaptureSnapshot>();
            using (MySqlConnection conn = OpenConnection(settings))
            using (MySqlCommand cmd = new MySqlCommand(StringTable.GetString488(), conn))
            {
                // Project ID and row cap are bound as parameters; the cap defaults to 100.
                cmd.Parameters.AddWithValue("@pid", projectId);
                cmd.Parameters.AddWithValue("@limit", limit);
                using (MySqlDataReader r = cmd.ExecuteReader())
                {
                    while (r.Read())
                    {
                        // Columns by position: 0 id, 1 capture time, 2 file name, 3 units string,
                        // 4 to 6 counts, with null counts read as 0. BuildReport later derives its
                        // conversion factors from Units.
                        list.Add(new CaptureSnapshot
                        {
                            Id = r.GetInt32(0),
                            CapturedAt = ReadDateTime(r, 1) ?? DateTime.MinValue,
                            NwfFilename = ReadString(r, 2),
                            Units = ReadString(r, 3),
                            Total = ReadInt(r, 4),
                            Active = ReadInt(r, 5),
                            Resolved = ReadInt(r, 6),
                        });
                    }
                }
            }
            return list;
        }

        public static List<TestSummary> LoadTests(DbSettings settings, int runId)
        {
            var list = new List<TestSummary>();
            using (MySqlConnection conn = OpenConnection(settings))
            using (MySqlCommand cmd = new MySqlCommand(StringTable.GetString491(), conn))
            {
                // Run ID is bound as a parameter; each row becomes one TestSummary keyed by column
                // 0.
                cmd.Parameters.AddWithValue("@rid", runId);
                using (MySqlDataReader r = cmd.ExecuteReader())
                {
                    while (r.Read())
                    {
                        list.Add(new TestSummary
                        {
                            Id = r.GetInt32(0),
                            Name = ReadString(r, 1),
                            TestType = ReadString(r, 2),
                            Status = ReadString(r, 3),
                            Total = ReadInt(r, 4),
                        });
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Zloží ClashReport z uložených výsledkov zvolených testov. payloadLimit obmedzí počet načítaných
        /// výsledkov, totalElements vráti ich celkový počet.
        /// </summary>
        public static ClashReport BuildReport(DbSettings settings, ProjectSnapshot project, CaptureSnapshot run, ICollection<TestSummary> tests, int payloadLimit, out int totalElements)
        {
            // A null run or an empty selection returns null rather than an empty report, with
            // totalElements left at 0.
            totalElements = 0;
            if (run == null || tests == null || tests.Count == 0)
                return null;

            var testIds = new List<int>();
            var testsById = new Dictionary<int, ClashTest>();
            // The title falls back to "DiffSQL" without a project name, then appends the capture
            // time as day.month.year hours:minutes. ToLocalTime treats a value of unspecified kind
            // as UTC.
            var report = new ClashReport { Source = ExportFormat.Telretia, SourcePath = StringTable.GetString300() + settings.Host + StringTable.GetString493() + (project != null ? project.ProjectId : 0).ToString(),
                Title = (project != null && !string.IsNullOrEmpty(project.ProjectName) ? project.ProjectName : "DiffSQL") + " – " + run.CapturedAt.ToLocalTime().ToString("dd.MM.yyyy HH:mm") };
            // Each selected summary yields one empty test, in the given order. With a repeated Id
            // the later test replaces the earlier one in testsById, so the earlier one receives no
            // rows and is removed at the end.
            foreach (TestSummary t in tests)
            {
                testIds.Add(t.Id);
                var test = new ClashTest { Name = t.Name, TestType = t.TestType, Status = t.Status };
                testsById[t.Id] = test;
                report.Tests.Add(test);
            }
            // The IDs are integers formatted invariantly, so the IN list holds only digits, minus
            // signs and commas. Because tests is non-empty here, the list is never empty.
            string inClause = string.Join(",", testIds.ConvertAll(id => id.ToString(CultureInfo.InvariantCulture)));
            double feetPerUnit = LengthConverter.FeetPerUnit(run.Units);
            double mmPerUnit = LengthConverter.MillimetresPerUnit(run.Units);
            var byResultId = new Dictionary<long, ClashResult>();

            using (MySqlConnection conn = OpenConnection(settings))
            {
                using (MySqlCommand cmd = new MySqlCommand(StringTable.GetString498() + inClause + StringTable.GetString358(), conn))
                    totalElements = Convert.ToInt32(cmd.ExecuteScalar());

                using (MySqlCommand cmd = new MySqlCommand(StringTable.GetString499() + inClause + StringTable.GetString500(), conn))
                {
                    cmd.Parameters.AddWithValue("@limit", payloadLimit);
                    using (MySqlDataReader r = cmd.ExecuteReader())
                    {
                        while (r.Read())
                        {
                            // Column 1 holds the test ID; rows for tests outside the selection are
                            // skipped.
                            int testId = r.GetInt32(1);
                            ClashTest test;
                            if (!testsById.TryGetValue(testId, out test))
                                continue;
                            // Columns by position: 0 result id, 2 name, 3 guid, 4 status, 5
                            // distance, 6 description, 7 to 9 point, 10 grid location, 11 creation
                            // time.
                            var res = new ClashResult
                            {
                                TestName = test.Name,
                                Name = ReadString(r, 2),
                                Guid = ReadString(r, 3),
                                SourceStatus = ReadString(r, 4),
                                Description = ReadString(r, 6),
                                GridLocation = ReadString(r, 10),
                                CreatedAt = ReadDateTime(r, 11),
                            };
                            // The distance is converted to millimetres with the run's factor, as
                            // in the XML path.
                            double? distanceVar = ReadDouble(r, 5);
                            if (distanceVar.HasValue)
                                res.DistanceMm = distanceVar.Value * mmPerUnit;
                            double? px = ReadDouble(r, 7);
                            double? py = ReadDouble(r, 8);
                            double? pz = ReadDouble(r, 9);
                            // A point is kept only when all three coordinates are non-null, and it
                            // is converted to feet.
                            if (px.HasValue && py.HasValue && pz.HasValue)
                            {
                                res.HasPoint = true;
                                res.PointX = px.Value * feetPerUnit;
                                res.PointY = py.Value * feetPerUnit;
                                res.PointZ = pz.Value * feetPerUnit;
                            }
                            test.Items.Add(res);
                            // Results are keyed by column 0 so participants can be attached
                            // afterwards. A repeated result id keeps only the last result in the
                            // map, while both stay in the test.
                            byResultId[Convert.ToInt64(r.GetValue(0))] = res;
                        }
                    }
                }

                // Prvky účastníkov (2 = druhý, inak prvý), v dávkach po 2000 result_id.
                ApplyClashObjects(conn, byResultId);
            }

            // Tests with no loaded result are dropped, including those whose results all fell
            // beyond payloadLimit.
            report.Tests.RemoveAll(t => t.Items.Count == 0);
            return report;
        }

        private static void ApplyClashObjects(MySqlConnection conn, Dictionary<long, ClashResult> byResultId)
        {
            // Nothing to query when no result was loaded.
            if (byResultId.Count == 0) return;
            var ids = new List<long>(byResultId.Keys);
            const int Batch = 2000;
            // IDs are sent in IN lists of at most 2000. With 4500 IDs, offsets 0, 2000 and 4000
            // give batches of 2000, 2000 and 500.
            for (int offset = 0; offset < ids.Count; offset += Batch)
            {
                int count = Math.Min(Batch, ids.Count - offset);
                var parts = new string[count];
                for (int i = 0; i < count; i++) parts[i] = ids[offset + i].ToString(CultureInfo.InvariantCulture);
                string query = StringTable.GetString501() + string.Join(",", parts) + StringTable.GetString358();
                using (MySqlCommand cmd = new MySqlCommand(query, conn))
                using (MySqlDataReader r = cmd.ExecuteReader())
                {
                    while (r.Read())
                    {
                        ClashResult res;
                        // Rows for result IDs not in the map are skipped.
                        if (!byResultId.TryGetValue(Convert.ToInt64(r.GetValue(0)), out res))
                            continue;
                        // Column 1 selects the participant: 2 means second, any other value first.
                        // A later row for the same participant overwrites its ID, layer and source
                        // file.
                        int which = Convert.ToInt32(r.GetValue(1));
                        ClashElement dest = which == 2 ? res.SecondParticipant : res.FirstParticipant;
                        dest.ElementId = ReadLong(r, 2);
                        dest.Layer = ReadString(r, 3);
                        dest.SourceFile = ReadString(r, 4);
                        // BuildReport sets no participant names, so the first row for a
                        // participant names it "Prvok" plus the ID, or "(bez ID)" when the ID is
                        // null; later rows keep that name.
                        if (string.IsNullOrEmpty(dest.Name))
                            dest.Name = dest.ElementId.HasValue ? "Prvok " + dest.ElementId.Value.ToString() : "(bez ID)";
                    }
                }
            }
        }

        private static string ReadString(IDataRecord r, int ordinal)
        {
            return r.IsDBNull(ordinal) ? null : r.GetString(ordinal);
        }

        private static int ReadInt(IDataRecord r, int ordinal)
        {
            // Convert accepts whatever numeric type the provider returns; DBNull reads as 0, the
            // same as a stored zero.
            return r.IsDBNull(ordinal) ? 0 : Convert.ToInt32(r.GetValue(ordinal));
        }

        private static long? ReadLong(IDataRecord r, int ordinal)
        {
            return r.IsDBNull(ordinal) ? (long?)null : Convert.ToInt64(r.GetValue(ordinal));
        }

        private static double? ReadDouble(IDataRecord r, int ordinal)
        {
            return r.IsDBNull(ordinal) ? (double?)null : Convert.ToDouble(r.GetValue(ordinal));
        }

        private static DateTime? ReadDateTime(IDataRecord r, int ordinal)
        {
            // DBNull yields null; LoadProjects and LoadCaptures turn that into DateTime.MinValue.
            return r.IsDBNull(ordinal) ? (DateTime?)null : r.GetDateTime(ordinal);
        }
    }
}

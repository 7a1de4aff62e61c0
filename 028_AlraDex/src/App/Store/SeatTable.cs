/*
 * Holds seats as a case-insensitive map from identifier to SeatInfo and converts it to and from
 * JSON text by hand. Parse finds one named object with FindObject, then walks its entries, using
 * MatchBrace to find where each body ends and reading three fields from it. TryAddOrUpdate applies
 * the seat limit, and Serialize writes the map back. CheckResult is a plain holder for the outcome
 * of one account check.
 */
using System;
using System.Collections.Generic;
using System.Text;
using AlraDex.Core.Licensing;

namespace App.Store
{
    /// <summary>Údaje o jednom obsazeném místě.</summary>
    public class SeatInfo
    {
        public string Name = string.Empty;
        public string FirstSeen = string.Empty;
        public string LastSeen = string.Empty;
    }

    /// <summary>
    /// Obsazená místa podle identifikátoru.
    /// </summary>
    public class SeatTable
    {
        /// <summary>
        /// Místa podle identifikátoru (bez ohledu na velikost písmen).
        /// </summary>
        public Dictionary<string, SeatInfo> Seats { get; } = new Dictionary<string, SeatInfo>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Počet obsazených míst.
        /// </summary>
        public int Count
        {
            get { return Seats.Count; }
        }

        /// <summary>
        /// Načte místa z JSON textu; co nejde přečíst, vrátí prázdnou tabulku.
        /// </summary>
        public static SeatTable Parse(string o)
        {
            var seats = new SeatTable();
            // Null or empty input, or no object under the expected name, gives an empty table
            // rather than an error.
            if (string.IsNullOrEmpty(o)) return seats;

            string map = FindObject(o, la.Messages.ie());
            if (map == null) return seats;

            // Tvar: { "id": { ... }, ... }
            int i = 1; // za úvodní '{'
            // Each pass reads a quoted key, then the next {...} block after it, and resumes after
            // that block's closing brace. A missing quote or brace ends the loop, keeping the
            // seats found so far.
            while (i < map.Length)
            {
                int keyStart = map.IndexOf('"', i);
                if (keyStart < 0) break;
                int keyEnd = map.IndexOf('"', keyStart + 1);
                if (keyEnd < 0) break;
                string id = map.Substring(keyStart + 1, keyEnd - keyStart - 1);

                int bodyStart = map.IndexOf('{', keyEnd);
                if (bodyStart < 0) break;
                int bodyEnd = MatchBrace(map, bodyStart);
                if (bodyEnd < 0) break;
                string body = map.Substring(bodyStart, bodyEnd - bodyStart + 1);

                // A repeated identifier, also one differing only in case, overwrites the earlier
                // entry, so the last one wins.
                seats.Seats[id] = new SeatInfo
                {
                    Name      = y.A(body, la.Messages.cS()),
                    FirstSeen = y.A(body, la.Messages.iF()),
                    LastSeen  = y.A(body, la.Messages.@if())
                };
                i = bodyEnd + 1;
            }
            return seats;
        }

        /// <summary>
        /// Zapíše místa zpět do JSON textu.
        /// </summary>
        public string Serialize()
        {
            var sb = new StringBuilder();
            sb.Append(la.Messages.iG());
            // more starts true and is cleared after the first entry, so a comma goes before every
            // entry but the first. Entries follow the dictionary's enumeration order.
            bool more = true;
            foreach (var kvp in Seats)
            {
                if (!more) sb.Append(',');
                more = false;
                sb.Append('"').Append(y.B(kvp.Key)).Append(la.Messages.ig())
                  .Append(la.Messages.iH()).Append(y.B(kvp.Value.Name)).Append(la.Messages.Hj())
                  .Append(la.Messages.ih()).Append(y.B(kvp.Value.FirstSeen)).Append(la.Messages.Hj())
                  .Append(la.Messages.iI()).Append(y.B(kvp.Value.LastSeen)).Append(la.Messages.ii());
            }
            sb.Append(la.Messages.iJ());
            return sb.ToString();
        }

        /// <summary>
        /// Aktualizuje existující místo, nebo přidá nové, pokud to limit dovolí.
        /// Vrátí <c>false</c>, když je limit vyčerpaný.
        /// </summary>
        public bool TryAddOrUpdate(string id, string name, int limit, string today)
        {
            SeatInfo existing;
            // A known identifier is updated even when the table is at or over the limit. FirstSeen
            // is kept; only Name and LastSeen change.
            if (Seats.TryGetValue(id, out existing))
            {
                existing.Name     = name;
                existing.LastSeen = today;
                return true;
            }
            // The limit is at least 1. Example: a limit of 3 with 3 seats refuses a new id, while
            // a limit of 0 with an empty table still adds one.
            if (Seats.Count >= Math.Max(1, limit)) return false;
            Seats[id] = new SeatInfo { Name = name, FirstSeen = today, LastSeen = today };
            return true;
        }

        // Objekt {...} uložený pod daným názvem, nebo null.
        private static string FindObject(string o, string name)
        {
            string marker = la.Messages.ij() + name + la.Messages.ij();
            // Ordinal search for the first occurrence of the marker. The object is the first {
            // after it, returned with both braces.
            int at = o.IndexOf(marker, StringComparison.Ordinal);
            if (at < 0) return null;
            int open = o.IndexOf('{', at + marker.Length);
            if (open < 0) return null;
            int end = MatchBrace(o, open);
            return end >= 0 ? o.Substring(open, end - open + 1) : null;
        }

        // Index '}' párového k '{' na pozici open; závorky v řetězcích se nepočítají.
        private static int MatchBrace(string o, int open)
        {
            int depth = 0;
            bool onString = false;
            // Starts on the opening brace, so depth reaches 1 at once; inside a string a backslash
            // skips the next character. Example: for {"a":"}"} the quoted brace is ignored and the
            // index of the last character is returned. Unbalanced input gives -1.
            for (int i = open; i < o.Length; i++)
            {
                char ch = o[i];
                if (onString)
                {
                    if (ch == '\\') i++;
                    else if (ch == '"') onString = false;
                    continue;
                }
                if (ch == '"') onString = true;
                else if (ch == '{') depth++;
                else if (ch == '}' && --depth == 0) return i;
            }
            return -1;
        }
    }

    /// <summary>Výsledek jedné kontroly účtu.</summary>
    public class CheckResult
    {
        public bool Ok;
        public bool Offline;
        public bool SessionExpired;
        /// <summary>
        /// State and Error start as a fresh AccountState and an empty string instead of null.
        /// </summary>
        public AccountState State = new AccountState();
        public string Error = string.Empty;
    }
}

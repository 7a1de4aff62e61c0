using System;
using System.Collections.Generic;
using System.Text;

namespace AlraDex.Core.Licensing
{
    /// <summary>
    /// The list of enrolled hardware-ID seats, as the cabinet's
    /// <c>/storage/manage/&lt;key&gt;</c> holds it.
    ///
    ///     { "seats": { "&lt;HWID&gt;": { "name": "…", "firstSeen": "…", "lastSeen": "…" } } }
    ///
    /// Hand-rolled for the same reason as <see cref="ShmClient"/>: .NET 4.8 has no built-in
    /// JSON serializer, and this is three flat objects.
    /// </summary>
    public class SeatList
    {
        /// <summary>The seats, keyed by HWID, compared case-insensitively.</summary>
        public Dictionary<string, Seat> Seats { get; } =
            new Dictionary<string, Seat>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Number of distinct HWIDs currently enrolled; ToJson writes exactly this many entries.
        /// </summary>
        public int Count
        {
            get { return Seats.Count; }
        }

        /// <summary>Parses the stored blob. An unreadable blob reads as empty (a fresh seat).</summary>
        public static SeatList Parse(string json)
        {
            SeatList list = new SeatList();
            if (string.IsNullOrEmpty(json))
            {
                return list;
            }

            string seatsBlock = ObjectAfterKey(json, "seats");
            if (seatsBlock == null)
            {
                return list;
            }

            // Each entry is `"<hwid>": { "name": …, "firstSeen": …, "lastSeen": … }`.
            int i = 1;                                   // past the opening brace
            while (i < seatsBlock.Length)
            {
                int keyStart = seatsBlock.IndexOf('"', i);
                if (keyStart < 0)
                {
                    break;
                }

                int keyEnd = seatsBlock.IndexOf('"', keyStart + 1);
                if (keyEnd < 0)
                {
                    break;
                }

                // The key is taken raw, without unescaping, so a HWID holding an escaped quote
                // would be cut short; hex fingerprints never contain one.
                string hwid = seatsBlock.Substring(keyStart + 1, keyEnd - keyStart - 1);

                int bodyOpen = seatsBlock.IndexOf('{', keyEnd);
                if (bodyOpen < 0)
                {
                    break;
                }

                // A truncated body stops the walk; seats parsed so far are kept rather than
                // discarding the whole list.
                int bodyClose = MatchBrace(seatsBlock, bodyOpen);
                if (bodyClose < 0)
                {
                    break;
                }

                string body = seatsBlock.Substring(bodyOpen, bodyClose - bodyOpen + 1);
                // A duplicate HWID key overwrites the earlier entry, and because the dictionary
                // ignores case, keys differing only in case collapse into one seat.
                list.Seats[hwid] = new Seat
                {
                    Name = ShmClient.ExtractString(body, "name"),
                    FirstSeen = ShmClient.ExtractString(body, "firstSeen"),
                    LastSeen = ShmClient.ExtractString(body, "lastSeen"),
                };

                // Resume after the closing brace so that nested braces inside this seat's strings
                // are never scanned again as keys.
                i = bodyClose + 1;
            }

            return list;
        }

        /// <summary>Serializes the seat list in the shape the cabinet expects.</summary>
        public string ToJson()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("{\"seats\":{");
            bool first = true;
            foreach (KeyValuePair<string, Seat> pair in Seats)
            {
                if (!first)
                {
                    sb.Append(',');
                }

                first = false;
                sb.Append('"').Append(ShmClient.Esc(pair.Key)).Append("\":{")
                  .Append("\"name\":\"").Append(ShmClient.Esc(pair.Value.Name)).Append("\",")
                  .Append("\"firstSeen\":\"").Append(ShmClient.Esc(pair.Value.FirstSeen)).Append("\",")
                  .Append("\"lastSeen\":\"").Append(ShmClient.Esc(pair.Value.LastSeen)).Append("\"}");
            }

            sb.Append("}}");
            return sb.ToString();
        }

        /// <summary>
        /// Enrolls this hardware (refreshing name and last-seen on an existing seat) unless the
        /// seat count allows no more. Returns <c>false</c> when a <i>new</i> seat would exceed
        /// <paramref name="limit"/>, which is the seat-limit verdict.
        /// </summary>
        public bool TouchOrAdd(string hwid, string machineName, int limit, string nowIso)
        {
            Seat existing;
            if (Seats.TryGetValue(hwid, out existing))
            {
                existing.Name = machineName;
                existing.LastSeen = nowIso;
                return true;
            }

            // A limit of zero or less still allows one seat, so an account that states no seats
            // can enroll at least this machine. Example: limit 0 with no seats enrolled lets the
            // first HWID in; a second one is refused.
            if (Seats.Count >= Math.Max(1, limit))
            {
                return false;
            }

            // FirstSeen is set only at enrollment; later touches update LastSeen alone.
            Seats[hwid] = new Seat { Name = machineName, FirstSeen = nowIso, LastSeen = nowIso };
            return true;
        }

        /// <summary>Text of the object that is the value of <c>"&lt;name&gt;": { … }</c>, braces included.</summary>
        private static string ObjectAfterKey(string json, string name)
        {
            string key = "\"" + name + "\"";
            int k = json.IndexOf(key, StringComparison.Ordinal);
            if (k < 0)
            {
                return null;
            }

            // The search for the opening brace starts after the key, so a value that is not an
            // object yields whichever brace comes next.
            int open = json.IndexOf('{', k + key.Length);
            if (open < 0)
            {
                return null;
            }

            int close = MatchBrace(json, open);
            return close < 0 ? null : json.Substring(open, close - open + 1);
        }

        /// <summary>
        /// Index of the brace closing the one at <paramref name="open"/>, honoring strings and
        /// escapes. Individual seat names are user-supplied (hostnames), so a stray brace in one
        /// must not unbalance the walk.
        /// </summary>
        private static int MatchBrace(string json, int open)
        {
            int depth = 0;
            bool inString = false;
            // Depth reaches 1 on the first character, which is the opening brace itself; the
            // matching close brings it back to 0.
            for (int i = open; i < json.Length; i++)
            {
                char c = json[i];
                if (inString)
                {
                    if (c == '\\')
                    {
                        // Skip the escaped character so that a \" inside a string does not end it.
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
                    depth++;
                }
                else if (c == '}')
                {
                    depth--;
                    if (depth == 0)
                    {
                        return i;
                    }
                }
            }

            // -1 means the object is unterminated, and callers treat that as unreadable.
            return -1;
        }
    }
}

/*
 * Holds the options for a routing search. GetMepSection and GetHostSection look up a section for a
 * file in their map and fall back to Section or to a supplied value.
 */
namespace App.Relations
{
    using System.Collections.Generic;

    public class RouteSettings
    {
        public double ClearanceMm = 50;

        public double MinSizeMm = 50;

        public bool RoundForRound = true;

        public bool SearchInLinks = true;

        public bool SearchInHost = true;

        public bool SearchMepHere = true;

        public double RoundMaxSkewDeg = 15;

        public bool SearchMepInLinks
        {
            // True only when MepLinkFiles has entries; it is derived and cannot be set.
            get { return MepLinkFiles != null && MepLinkFiles.Count > 0; }
        }

        public double PlaceStepMm;

        public bool PlaceGrow;

        public double ElevationStepMm;

        public bool ElevationGrow;

        public double RoundStepMm;

        public bool AlongRoute;

        public System.Collections.Generic.HashSet<string> MepLinkFiles;
        public System.Collections.Generic.HashSet<string> HostLinkFiles;

        public System.Collections.Generic.Dictionary<string, string> MepSections;
        public System.Collections.Generic.Dictionary<string, string> HostSections;
        public string Section = string.Empty;
        public string Author = string.Empty;
        public App.Model.FilterSet RouteFilter;

        public string GetMepSection(string file)
        {
            return ResolveSection(MepSections, file, Section);
        }

        public string GetHostSection(string file, string against)
        {
            return ResolveSection(HostSections, file, against);
        }

        /// <summary>
        /// Returns the mapped section, trimmed. A null map, a null file, a missing key or a blank
        /// entry fall back to fallback, trimmed, with null read as empty. Example: with the map
        /// {"A": " S1 "}, file "A" gives "S1", and file "B" with fallback " X" gives "X".
        /// </summary>
        private static string ResolveSection(System.Collections.Generic.Dictionary<string, string> map, string file, string fallback)
        {
            string section;
            if (map != null && file != null && map.TryGetValue(file, out section) && !string.IsNullOrWhiteSpace(section))
            {
                return section.Trim();
            }

            return (fallback ?? string.Empty).Trim();
        }
    }
}

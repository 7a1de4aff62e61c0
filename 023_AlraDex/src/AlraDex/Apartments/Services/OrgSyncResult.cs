/*
 * Holds the outcome of a shared-library refresh as flags, change counts, changed names and problem
 * messages, and Summary turns them into one status line.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.UI;

namespace AlraDex.Apartments.Services
{
    /// <summary>Result of a shared-library auto-refresh.</summary>
    public class OrgSyncResult
    {
        /// <summary>Shared folder is not set – nothing to update from.</summary>
        public bool NoFolder { get; set; }

        /// <summary>The shared file could not be read.</summary>
        public bool Unavailable { get; set; }

        public int Profiles { get; set; }
        public int Sets { get; set; }
        /// <summary>
        /// Names compare ignoring case under the current culture, so two that differ only in case
        /// are stored once.
        /// </summary>
        public HashSet<string> ChangedProfiles { get; } = new HashSet<string>(StringComparer.CurrentCultureIgnoreCase);
        public HashSet<string> ChangedSets { get; } = new HashSet<string>(StringComparer.CurrentCultureIgnoreCase);

        /// <summary>True when something actually changed.</summary>
        public bool Changed => Profiles > 0 || Sets > 0;

        /// <summary>Short status line.</summary>
        public string Summary
        {
            get
            {
                // A missing folder outranks every other state, even counted changes.
                if (NoFolder) return string.Empty;
                // Counts win over Unavailable: for example, Profiles 2 and Sets 0 give "Shared
                // library updated: profiles 2, sets 0", while Unavailable with no problems names
                // Folder instead.
                string s = Changed
                    ? "Shared library updated: profiles " + Profiles + ", sets " + Sets
                    : Unavailable ? (Problems.Count > 0 ? Problems[0] : "Shared library unavailable: " + Folder)
                                  : "Shared library is current";
                // Problems are counted into the line only alongside changes, whereas when
                // unavailable the first problem is the whole message.
                if (Changed && Problems.Count > 0) s += " (profiles with errors: " + Problems.Count;
                return s;
            }
        }
        public string Folder { get; set; } = string.Empty;
        public List<string> Problems { get; } = new List<string>();
    }
}

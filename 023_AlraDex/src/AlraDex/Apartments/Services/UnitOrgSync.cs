using System.Collections.Generic;
using System.Linq;

namespace AlraDex.Apartments.Services
{
    /// <summary>
    /// Result of a user-controlled re-sync of Unit organisation (per-project stamp).
    /// </summary>
    public class OrgSyncResult
    {
        /// <summary>Folder not set up.</summary>
        public bool NoFolder { get; set; }
        /// <summary>Folder has a missing / unreadable file.</summary>
        public bool Unavailable { get; set; }
        /// <summary>Folder where the definitions were taken from.</summary>
        public string Folder { get; set; } = string.Empty;
        /// <summary>Profiles re-applied.</summary>
        public int Profiles { get; set; }
        /// <summary>Shared parameter sets re-applied.</summary>
        public int Sets { get; set; }
        /// <summary>Names of the profiles that changed.</summary>
        public HashSet<string> ChangedProfiles { get; } =
            new HashSet<string>(System.StringComparer.CurrentCultureIgnoreCase);
        /// <summary>Names of the shared parameter sets that changed.</summary>
        public HashSet<string> ChangedSets { get; } =
            new HashSet<string>(System.StringComparer.CurrentCultureIgnoreCase);
        /// <summary>Problems met during the sync.</summary>
        public List<string> Problems { get; } = new List<string>();

        /// <summary>
        /// Only re-applied profiles or sets count as a change; problems alone leave this false.
        /// </summary>
        public bool Changed
        {
            get { return Profiles > 0 || Sets > 0; }
        }

        /// <summary>Message to the user.</summary>
        public string Summary
        {
            get
            {
                // Without a folder the summary is empty, even if counts or problems were recorded.
                if (NoFolder)
                {
                    return string.Empty;
                }
                // An unchanged, unavailable folder shows its first problem, or the folder itself
                // when none was recorded.
                var text = Changed
                    ? LocalizedText.Messages.OP() + Profiles + LocalizedText.Messages.Op() + Sets
                    : (Unavailable
                        ? (Problems.Count > 0 ? Problems[0] : LocalizedText.Messages.Oo() + Folder)
                        : LocalizedText.Messages.OO());
                // The problem count is appended only after a change, since otherwise the first
                // problem already forms the text.
                if (Changed && Problems.Count > 0)
                {
                    text += LocalizedText.Messages.OQ() + Problems.Count;
                }
                return text;
            }
        }
    }

    /// <summary>
    /// Per-project record of which version of the definitions was applied.
    /// </summary>
    public class OrgSyncState
    {
        /// <summary>Last applied version of every folder.</summary>
        public List<OrgSyncStamp> Items { get; set; } = new List<OrgSyncStamp>();
    }
}

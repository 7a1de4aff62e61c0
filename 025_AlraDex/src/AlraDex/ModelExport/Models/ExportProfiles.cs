/*
 * Plain data holders for lists of export profiles: a bare list, a read result that pairs the list
 * with a ProfilesState, and a write result that carries Saved and Blocked flags plus a SetAside
 * string.
 */
using System.Collections.Generic;

namespace AlraDex.ModelExport.Models
{
    public class ExportProfiles
    {
        #region Public Properties
        public List<ExportProfile> Items { get; set; } = new List<ExportProfile>();
        #endregion Public Properties
    }

    public sealed class ProfilesRead
    {
        #region Public Properties
        public ProfilesState State { get; set; }

        /// <summary>
        /// Starts as an empty list, so readers get no null here unless a caller assigns one.
        /// </summary>
        public List<ExportProfile> Items { get; set; } = new List<ExportProfile>();
        #endregion Public Properties
    }

    public sealed class ProfilesWrite
    {
        #region Public Properties
        public bool Saved { get; set; }

        public string SetAside { get; set; }

        public bool Blocked { get; set; }

        public List<ExportProfile> Items { get; set; } = new List<ExportProfile>();
        #endregion Public Properties
    }

}

/*
 * A display entry for one parameter, holding its group, name, type, GUID, file, key and project
 * lookup result. The Detail and search texts are derived from these, with a state suffix chosen
 * from the lookup state.
 */
using System;
using Autodesk.Revit.DB;
using App.Strings;

namespace App.Markers
{
    public class ParameterListItem
    {
        public override string ToString() => Name ?? string.Empty;

        public string Group { get; set; }
        public string Name { get; set; }
        public string TypeName { get; set; }
        public Guid? Guid { get; set; }
        public string File { get; set; }
        public string Key { get; set; }
        public LookupResult Match { get; set; }

        public bool InProject { get => Match.State == NameAvailability.InProject; }
        public bool NameTaken { get => Match.State == NameAvailability.NameTaken; }
        public string Display { get => Name; }

        public string Detail
        {
            get { return Group + StringTable.GetText96() + TypeName + StateText; }
        }

        /// <summary>
        /// Name, group and type are joined with one separator so a single text search can hit any
        /// of them.
        /// </summary>
        public string SearchBlob { get => Name + StringTable.GetText7() + Group + StringTable.GetText7() + TypeName; }

        private string StateText
        {
            get
            {
                switch (Match.State)
                {
                    case NameAvailability.InProject:
                        // The comparison is ordinal, so "Width" against a project name "width"
                        // counts as different and shows the project's name.
                        if (string.IsNullOrEmpty(Match.ProjectName)
                            || string.Equals(Match.ProjectName, Name, StringComparison.Ordinal))
                        {
                            return StringTable.GetText172();
                        }
                        return StringTable.GetText171() + Match.ProjectName + StringTable.GetText93();
                    case NameAvailability.NameTaken:
                        return StringTable.GetText173();
                }
                // Any other state adds no suffix to Detail.
                return string.Empty;
            }
        }
    }
}

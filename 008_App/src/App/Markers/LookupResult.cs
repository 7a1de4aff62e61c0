/*
 * Indexes the project's parameters by GUID and by name and answers lookups with a state and the
 * name the project uses. The registry keeps the first entry seen for each GUID and for each name,
 * skipping null entries and empty names. Lookup tries the GUID first, then the name, and otherwise
 * reports Absent. LookupResult is the value returned, compared by state and name.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace App.Markers
{
    /// <summary>
    /// What the project holds for a parameter looked up by GUID and name.
    /// </summary>
    public struct LookupResult : IEquatable<LookupResult>
    {
        public LookupResult(NameAvailability state, string projectName)
        {
            State = state;
            // Clearing the name for Absent makes every Absent result equal, whatever name was
            // passed.
            ProjectName = state == NameAvailability.Absent ? null : projectName;
        }

        public NameAvailability State { get; }
        public string ProjectName { get; }

        public bool Equals(LookupResult other)
        {
            // Names compare ordinally and case-sensitively, even though the registry matches names
            // without regard to case.
            return State == other.State && string.Equals(ProjectName, other.ProjectName, StringComparison.Ordinal);
        }

        public override bool Equals(object obj)
        {
            return obj is LookupResult other && Equals(other);
        }

        public override int GetHashCode()
        {
            // A null name adds 0, so every Absent result hashes the same, matching Equals.
            return ((int)State * 397) ^ (ProjectName != null ? ProjectName.GetHashCode() : 0);
        }
    }

    /// <summary>
    /// Index of the current project's parameters.
    /// </summary>
    public sealed class ProjectRegistry
    {
        /// <summary>
        /// Maps a GUID only to the entry's name, since that is all Lookup returns for it.
        /// </summary>
        readonly Dictionary<Guid, string> _byGuid = new Dictionary<Guid, string>();
        /// <summary>
        /// Name matching ignores case under the current culture.
        /// </summary>
        readonly Dictionary<string, ProjectEntry> _byName = new Dictionary<string, ProjectEntry>(StringComparer.CurrentCultureIgnoreCase);

        public ProjectRegistry(IEnumerable<ProjectEntry> entries)
        {
            foreach (ProjectEntry entry in entries ?? Enumerable.Empty<ProjectEntry>())
            {
                if (entry == null)
                {
                    continue;
                }
                // The first entry with a GUID wins; later entries with the same GUID are ignored.
                if (entry.Guid != null && !_byGuid.ContainsKey(entry.Guid.Value))
                {
                    _byGuid[entry.Guid.Value] = entry.Name;
                }
                // ProjectEntry turns a null name into an empty one, so Length is safe here; empty
                // names get no name index but their GUID is still indexed.
                if (entry.Name.Length > 0 && !_byName.ContainsKey(entry.Name))
                {
                    _byName[entry.Name] = entry;
                }
            }
        }

        //The empty set — nothing on the project.
        public static ProjectRegistry Empty { get; } = new ProjectRegistry(null);

        /// <summary>
        /// Counts distinct non-empty names only; an entry with a GUID and an empty name is not
        /// counted.
        /// </summary>
        public int Count => _byName.Count;

        public LookupResult Lookup(Guid? guid, string name)
        {
            // A GUID match wins even when the stored name differs from the one asked for.
            if (guid != null && _byGuid.TryGetValue(guid.Value, out string projectName))
            {
                return new LookupResult(NameAvailability.InProject, projectName);
            }
            if (!string.IsNullOrEmpty(name) && _byName.TryGetValue(name, out ProjectEntry entry))
            {
                // Returns the project's own spelling of the name, not the casing of the query.
                return new LookupResult(NameAvailability.NameTaken, entry.Name);
            }
            return new LookupResult(NameAvailability.Absent, null);
        }
    }
}

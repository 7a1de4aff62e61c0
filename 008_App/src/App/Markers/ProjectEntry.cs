using System;

namespace App.Markers
{
    /// <summary>
    /// A parameter the current project already has, by name and, where known, by GUID.
    /// </summary>
    public sealed class ProjectEntry
    {
        public ProjectEntry(string name, Guid? guid)
        {
            // A null name becomes empty, so ProjectRegistry leaves it out of the name index.
            Name = name ?? string.Empty;
            Guid = guid;
        }

        public string Name { get; }
        public Guid? Guid { get; }
    }
}

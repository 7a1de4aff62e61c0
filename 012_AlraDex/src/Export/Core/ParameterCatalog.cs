using System;
using System.Collections.Generic;
using System.Linq;

namespace Export.Core
{
    /// <summary>
    /// Parameter names found on the sheets, their title blocks and the project information.
    /// </summary>
    public sealed class ParameterCatalog
    {
        /// <summary>
        /// All three scopes exist from the start, so indexing by these origins never misses a key.
        /// </summary>
        private readonly Dictionary<ExportScope, List<string>> _names = new Dictionary<ExportScope, List<string>>
        {
            { ExportScope.Sheet, new List<string>() },
            { ExportScope.TitleBlock, new List<string>() },
            { ExportScope.Project, new List<string>() }
        };

        /// <summary>Adds a name to the list of its origin, once, ignoring case.</summary>
        public void AddName(ExportScope origin, string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return;

            var list = _names[origin];
            // The first spelling wins: adding "Drawn By" after "drawn by" keeps "drawn by".
            if (list.Any(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase))) return;

            list.Add(name);
        }

        /// <summary>Case-insensitive, sorted name list for the tag menu.</summary>
        public IReadOnlyList<string> GetNames(ExportScope origin)
        {
            // This returns a sorted copy; the stored lists stay in insertion order.
            return _names[origin].OrderBy(n => n, StringComparer.CurrentCultureIgnoreCase).ToList();
        }

        /// <summary>Whether the catalog holds the name for the origin.</summary>
        public bool ContainsName(ExportScope origin, string param)
        {
            // The query is trimmed and null counts as empty, so " Sheet Title " matches "Sheet
            // Title".
            return _names[origin].Any(n => string.Equals(n, (param ?? string.Empty).Trim(),
                                                         StringComparison.OrdinalIgnoreCase));
        }
    }
}

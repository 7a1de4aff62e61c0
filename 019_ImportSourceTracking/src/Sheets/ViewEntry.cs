using Autodesk.Revit.DB;
using AlraDex.TableImport.Models;

namespace Sheets
{
    /// <summary>
    /// A Revit view known to the import: its element id, name, kind and the record it came from.
    /// </summary>
    public sealed class ViewEntry
    {
        /// <summary>
        /// A null name is stored as an empty string, so Name is never null. Link may be null.
        /// </summary>
        public ViewEntry(long key, string name, AlraDex.TableImport.Models.ImportViewKind kind, ImportRecord? link) { Key = key; Name = name ?? string.Empty; Kind = kind; Link = link; }

        public long Key { get; }
        public string Name { get; }
        public AlraDex.TableImport.Models.ImportViewKind Kind { get; }

        /// <summary>The import record behind the view, or null.</summary>
        public ImportRecord? Link { get; }
    }
}

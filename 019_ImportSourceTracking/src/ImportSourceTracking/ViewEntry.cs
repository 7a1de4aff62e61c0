/*
 * An immutable view record holding a key, name, kind and import link. A null name becomes empty,
 * so readers need not check it.
 */
using AlraDex.TableImport.Models;

namespace ImportSourceTracking
{
    public sealed class ViewEntry
    {
        public long Key { get; }
        public string Name { get; }
        public ImportViewKind Kind { get; }
        public ImportRecord Link { get; }

        public ViewEntry(long key, string name, ImportViewKind kind, ImportRecord link)
        {
            Key = key;
            Name = name ?? string.Empty;
            Kind = kind;
            Link = link;
        }
    }
}

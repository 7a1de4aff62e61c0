// Stand-in for Revit's API: a plain in-memory model, not Revit.
using System.Collections.Generic;
using System.Linq;
namespace Autodesk.Revit.DB
{
    public class ColorFillScheme : Element
    {
        private readonly List<ColorFillSchemeEntry> _entries = new List<ColorFillSchemeEntry>();

        public ElementId CategoryId { get; set; } = ElementId.InvalidElementId;

        public ElementId ParameterDefinition { get; set; } = ElementId.InvalidElementId;

        public string Title { get; set; } = string.Empty;

        public StorageType StorageType { get; set; } = StorageType.String;

        public ElementId Duplicate(string name)
        {
            var copy = new ColorFillScheme { Name = name, CategoryId = CategoryId, ParameterDefinition = ParameterDefinition, Title = Title, StorageType = StorageType };
            copy._entries.AddRange(_entries);
            return Document.Add(copy).Id;
        }

        public bool IsValidSchemeName(string name) => !string.IsNullOrWhiteSpace(name);

        /// <summary>A parameter that an element of the scheme's category holds.</summary>
        public bool IsValidParameterDefinitionId(ElementId id) =>
            id != null && Document.Elements.Any(e => e.Category?.Id == CategoryId && e.GetOrderedParameters().Any(p => p.Id == id));

        public EntryAndSchemeConsistency AreEntriesConsistentWithScheme(IList<ColorFillSchemeEntry> entries) =>
            entries.All(e => e.StorageType == StorageType) ? EntryAndSchemeConsistency.Consistent : EntryAndSchemeConsistency.Inconsistent;

        public EntryAndSchemeConsistency IsEntryConsistentWithScheme(ColorFillSchemeEntry entry) =>
            entry.StorageType == StorageType ? EntryAndSchemeConsistency.Consistent : EntryAndSchemeConsistency.Inconsistent;

        public void SetEntries(IList<ColorFillSchemeEntry> entries)
        {
            _entries.Clear();
            _entries.AddRange(entries);
        }

        public IList<ColorFillSchemeEntry> GetEntries() => _entries.ToList();

        public bool CanUpdateEntry(ColorFillSchemeEntry entry) => _entries.Any(e => e.GetStringValue() == entry.GetStringValue());

        public void UpdateEntry(ColorFillSchemeEntry entry) => _entries[_entries.FindIndex(e => e.GetStringValue() == entry.GetStringValue())] = entry;

        public void AddEntry(ColorFillSchemeEntry entry) => _entries.Add(entry);

    }
}

/*
 * Pairs a Revit category with a display name, shown through ToString.
 */
using Autodesk.Revit.DB;

namespace App.Markers
{
    public class CategoryItem
    {
        public override string ToString() => Name ?? string.Empty;

        public Category Category { get; set; }
        public string Name { get; set; }
    }
}

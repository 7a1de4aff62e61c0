using Autodesk.Revit.DB;

namespace AlraDex.TypeManager.Services
{
    /// <summary>A category that has types, as the category list shows it.</summary>
    public class CategoryRow
    {
        public ElementId Id { get; set; }
        public string Name { get; set; }
        /// <summary>How many element types the model holds in this category.</summary>
        public int Types { get; set; }

        public override string ToString() => Name;
    }
}

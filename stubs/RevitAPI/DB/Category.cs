// Stand-in for Revit's API: a plain in-memory model, not Revit.
// Host-side set-up: `new Category(builtInCategory, name)`; a category given to an element is added
// to its document's `Settings.Categories` by `Document.Add`.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum CategoryType
    {
        Model,
        Annotation,
    }

    public partial class Category
    {
        public Category(BuiltInCategory builtInCategory, string name, CategoryType type = CategoryType.Model)
        {
            BuiltInCategory = builtInCategory;
            Id = new ElementId(builtInCategory);
            Name = name;
            CategoryType = type;
        }

        public ElementId Id { get; }

        public string Name { get; }

        public BuiltInCategory BuiltInCategory { get; }

        public CategoryType CategoryType { get; }

        public bool IsTagCategory { get; set; }

        /// <summary>Host-side set-up: false for a category that takes no project parameters.</summary>
        public bool AllowsBoundParameters { get; set; } = true;

        /// <summary>Whether its elements have material quantities (walls, floors, columns ...); host-side set-up sets it.</summary>
        public bool HasMaterialQuantities { get; set; }

        public CategoryNameMap SubCategories { get; } = new CategoryNameMap();

        public Category Parent { get; set; }

        /// <summary>Host-side set-up: the category's material.</summary>
        public Material Material { get; set; }

        /// <summary>A category or subcategory of the document by its id; null when there is none.</summary>
        public static Category GetCategory(Document document, ElementId categoryId) =>
            document.Settings.Categories.SelectMany(c => new[] { c }.Concat(c.SubCategories)).FirstOrDefault(c => c.Id == categoryId);

        public static Category GetCategory(Document document, BuiltInCategory categoryId) => GetCategory(document, new ElementId(categoryId));
    }

    /// <summary>A list of categories.</summary>
    public class Categories : IEnumerable<Category>
    {
        private readonly List<Category> _items = new List<Category>();

        public int Size => _items.Count;

        public bool Contains(Category category) => _items.Contains(category);

        public void Add(Category category) => _items.Add(category);

        public IEnumerator<Category> GetEnumerator() => _items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>Subcategories of a category.</summary>
    public class CategoryNameMap : IEnumerable<Category>
    {
        private readonly List<Category> _items = new List<Category>();

        public int Size => _items.Count;

        /// <summary>Host-side set-up: adds a subcategory.</summary>
        public void Add(Category category) => _items.Add(category);

        public IEnumerator<Category> GetEnumerator() => _items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>A set of categories.</summary>
    public class CategorySet : IEnumerable<Category>
    {
        private readonly List<Category> _items = new List<Category>();

        public int Size => _items.Count;

        public bool IsEmpty => _items.Count == 0;

        public bool Insert(Category category)
        {
            if (_items.Contains(category))
            {
                return false;
            }

            _items.Add(category);
            return true;
        }

        public bool Contains(Category category) => _items.Contains(category);

        public IEnumerator<Category> GetEnumerator() => _items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

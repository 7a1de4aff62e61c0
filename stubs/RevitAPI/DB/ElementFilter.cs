// Stand-in for Revit's API: a plain in-memory model, not Revit.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>A test an element passes or not.</summary>
    public abstract class ElementFilter
    {
        public bool PassesFilter(Document document, ElementId id)
        {
            Element element = document.GetElement(id);
            return element != null && PassesFilter(element);
        }

        public abstract bool PassesFilter(Element element);
    }

    /// <summary>Elements of a class or its subclasses. Throws for a type that is not an element class.</summary>
    public class ElementClassFilter : ElementFilter
    {
        private readonly Type _type;

        public ElementClassFilter(Type type)
        {
            if (type == null || !typeof(Element).IsAssignableFrom(type))
            {
                throw new Autodesk.Revit.Exceptions.ArgumentException("The type is not an element class that can be filtered.");
            }

            _type = type;
        }

        public override bool PassesFilter(Element element) => _type.IsInstanceOfType(element);
    }

    public class ElementCategoryFilter : ElementFilter
    {
        private readonly ElementId _category;

        public ElementCategoryFilter(BuiltInCategory category)
            : this(new ElementId(category))
        {
        }

        public ElementCategoryFilter(ElementId categoryId)
        {
            _category = categoryId;
        }

        public override bool PassesFilter(Element element) => element.Category != null && element.Category.Id == _category;
    }

    public class ElementMulticategoryFilter : ElementFilter
    {
        private readonly HashSet<ElementId> _categories;

        public ElementMulticategoryFilter(ICollection<BuiltInCategory> categories)
        {
            _categories = new HashSet<ElementId>(categories.Select(c => new ElementId(c)));
        }

        public ElementMulticategoryFilter(ICollection<ElementId> categoryIds)
        {
            _categories = new HashSet<ElementId>(categoryIds);
        }

        public override bool PassesFilter(Element element) => element.Category != null && _categories.Contains(element.Category.Id);
    }

    /// <summary>Element types; with inverted set, everything that is not a type.</summary>
    public class ElementIsElementTypeFilter : ElementFilter
    {
        private readonly bool _inverted;

        public ElementIsElementTypeFilter()
            : this(false)
        {
        }

        public ElementIsElementTypeFilter(bool inverted)
        {
            _inverted = inverted;
        }

        public override bool PassesFilter(Element element) => (element is ElementType) != _inverted;
    }

    public class LogicalAndFilter : ElementFilter
    {
        private readonly List<ElementFilter> _filters;

        public LogicalAndFilter(ElementFilter first, ElementFilter second)
            : this(new List<ElementFilter> { first, second })
        {
        }

        public LogicalAndFilter(IList<ElementFilter> filters)
        {
            _filters = filters.ToList();
        }

        public override bool PassesFilter(Element element) => _filters.All(f => f.PassesFilter(element));
    }

    public class LogicalOrFilter : ElementFilter
    {
        private readonly List<ElementFilter> _filters;

        public LogicalOrFilter(ElementFilter first, ElementFilter second)
            : this(new List<ElementFilter> { first, second })
        {
        }

        public LogicalOrFilter(IList<ElementFilter> filters)
        {
            _filters = filters.ToList();
        }

        public override bool PassesFilter(Element element) => _filters.Any(f => f.PassesFilter(element));
    }
}

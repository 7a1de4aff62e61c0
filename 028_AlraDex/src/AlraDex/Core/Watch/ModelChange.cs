using System.Collections.Generic;
using System.Linq;

using Autodesk.Revit.DB;

namespace AlraDex.Core.Watch
{
    /// <summary>
    /// What a transaction changed, described against <see cref="Document"/>, so that a
    /// watch does not re-scan the model for every transaction to decide whether what it
    /// built is any different.
    /// </summary>
    public sealed class ModelChange
    {
        private readonly ChangeSet _set;

        // The ids of each kind, built once on first use.
        private IReadOnlyList<ElementId> _added;
        private IReadOnlyList<ElementId> _modified;
        private IReadOnlyList<ElementId> _deleted;

        // The added and modified elements themselves, read once on first use.
        private List<Element> _changed;

        // The filter for this document's model instances, built once on first use.
        private ElementFilter _modelInstances;
        /// <summary>
        /// Separate from _modelInstances, because a null filter is a valid answer and must not be
        /// built again.
        /// </summary>
        private bool _modelInstancesRead;

        internal ModelChange(Document document, ChangeSet changeSet)
        {
            Document = document;
            // A missing change set is treated as one with nothing added, modified or deleted, and
            // not whole.
            _set = changeSet ?? new ChangeSet();
        }

        /// <summary>The document this change is for.</summary>
        public Document Document { get; }

        /// <summary>
        /// True when the change cannot be described element by element, so the touch
        /// tests answer true regardless of what they are asked about.
        /// </summary>
        public bool Whole
        {
            get { return _set.Whole; }
        }

        /// <summary>
        /// True when the change may have moved linked elements.
        /// </summary>
        public bool Links
        {
            get { return _set.Links; }
        }

        /// <summary>
        /// The paths of the links the change concerns.
        /// </summary>
        public IReadOnlyList<string> LinkPaths
        {
            get { return _set.LinkPaths; }
        }

        /// <summary>
        /// True when the change is the Undo of something.
        /// </summary>
        public bool Undone
        {
            get { return (_set.Ops & ChangeOps.Undone) != 0; }
        }

        /// <summary>True when the change is the Redo of something — see <see cref="Undone"/>.</summary>
        public bool Redone
        {
            get { return (_set.Ops & ChangeOps.Redone) != 0; }
        }

        /// <summary>
        /// How many events the change was gathered from.
        /// </summary>
        public int Events
        {
            get { return _set.Events; }
        }

        /// <summary>
        /// The names of the transactions the change took place in.
        /// </summary>
        public IReadOnlyList<string> TransactionNames
        {
            get { return _set.Names; }
        }

        /// <summary>
        /// The steps of the change in the order they took place.
        /// </summary>
        public IReadOnlyList<ChangeStep> Steps
        {
            get { return _set.Steps; }
        }

        /// <summary>
        /// How many steps were read but not kept.
        /// </summary>
        public int StepsDropped
        {
            get { return _set.StepsDropped; }
        }

        /// <summary>
        /// How deep an Undo of the given transactions the change is, and whether that is
        /// known exactly.
        /// </summary>
        public int UndoDepth(ICollection<string> names, out bool exact)
        {
            return _set.UndoDepth(names, out exact);
        }

        /// <summary>
        /// Whether the change is only the Undo of the given transactions.
        /// </summary>
        public bool OnlyUndoOf(ICollection<string> names)
        {
            return _set.OnlyUndoOf(names);
        }

        /// <summary>
        /// An element filter which selects this document's own model instances, built on
        /// first use.
        /// </summary>
        public ElementFilter ModelInstances
        {
            get
            {
                if (_modelInstancesRead)
                    return _modelInstances;

                // Set before the build, so a build which returns null is not attempted again.
                _modelInstancesRead = true;
                _modelInstances = WatchFilters.ModelInstances(Document);
                return _modelInstances;
            }
        }

        /// <summary>
        /// Whether the change has touched any of this document's own model instances, so
        /// an exporter can ignore a change which did not.
        /// </summary>
        public bool TouchesModel()
        {
            if (Whole)
                return true;

            ElementFilter filter = ModelInstances;
            if (filter != null)
                return Touches(filter);

            // Without a filter there is nothing to ask the elements the change names, so
            // an element which has been changed at all is the best which can be said.
            return Added.Count > 0 || Modified.Count > 0;
        }

        /// <summary>A short note on what the change was, for a log.</summary>
        public string Reason
        {
            get { return string.Join("; ", _set.Reasons); }
        }

        /// <summary>Ids added by the change. Empty when the whole document was changed.</summary>
        public IReadOnlyList<ElementId> Added
        {
            // Each list is built once from the change set and then shared; numbers outside the
            // 32-bit range are left out.
            get { return _added ?? (_added = Ids(ChangeKind.Added)); }
        }

        /// <summary>Ids modified by the change. Empty when the whole document was changed.</summary>
        public IReadOnlyList<ElementId> Modified
        {
            get { return _modified ?? (_modified = Ids(ChangeKind.Modified)); }
        }

        /// <summary>Ids deleted by the change. Empty when the whole document was changed.</summary>
        public IReadOnlyList<ElementId> Deleted
        {
            get { return _deleted ?? (_deleted = Ids(ChangeKind.Deleted)); }
        }

        /// <summary>
        /// Whether the change may have deleted anything — true when the change was for
        /// the whole document.
        /// </summary>
        public bool HasDeleted
        {
            get { return Whole || _set.CountOf(ChangeKind.Deleted) > 0; }
        }

        /// <summary>
        /// Whether the id is one the change deleted. Where the change was for the whole
        /// document, an id which no longer loads counts as deleted.
        /// </summary>
        public bool IsDeleted(ElementId id)
        {
            if (id == null)
                return false;

            // A whole-document change names no ids, so deletion is decided by whether the element
            // still loads.
            if (Whole)
                return !Exists(id);

            // In a partial change an element counts as deleted only when the change reports it so,
            // even if it no longer loads.
            return _set.KindOf(Number(id)) == ChangeKind.Deleted;
        }

        /// <summary>Whether the id is one the change added.</summary>
        public bool IsAdded(ElementId id)
        {
            // Unlike IsModified, this is false for a whole-document change, which names no
            // additions.
            return id != null && _set.KindOf(Number(id)) == ChangeKind.Added;
        }

        /// <summary>
        /// Whether the id is one the change modified. True where the change was for the
        /// whole document, where what changed could not be said.
        /// </summary>
        public bool IsModified(ElementId id)
        {
            if (id == null)
                return false;

            return Whole || _set.KindOf(Number(id)) == ChangeKind.Modified;
        }

        /// <summary>
        /// Whether the change added, modified or deleted the element. True where the
        /// change was for the whole document, where what changed could not be said.
        /// </summary>
        public bool Affects(ElementId id)
        {
            if (id == null)
                return false;

            return Whole || _set.KindOf(Number(id)) != ChangeKind.None;
        }

        /// <summary>
        /// Whether any of the given elements is among those the change deleted. False
        /// where no element was deleted; where the change was for the whole document,
        /// an element which no longer loads counts as deleted.
        /// </summary>
        public bool DeletedAny(IEnumerable<ElementId> ids)
        {
            // HasDeleted is true for a whole-document change, so every id is then checked for
            // loading.
            if (ids == null || !HasDeleted)
                return false;

            foreach (ElementId id in ids)
            {
                if (IsDeleted(id))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// The given elements the change deleted. Empty where no element was deleted;
        /// where the change was for the whole document, the elements which no longer
        /// load.
        /// </summary>
        public List<ElementId> DeletedOf(IEnumerable<ElementId> ids)
        {
            List<ElementId> deleted = new List<ElementId>();
            if (ids == null || !HasDeleted)
                return deleted;

            foreach (ElementId id in ids)
            {
                if (IsDeleted(id))
                    deleted.Add(id);
            }

            return deleted;
        }

        /// <summary>
        /// Whether an element the change added or modified is of one of the given
        /// categories. True where the change cannot be described element by element; an
        /// element which cannot be tested does not count.
        /// </summary>
        public bool Touches(params BuiltInCategory[] categories)
        {
            if (Whole)
                return true;

            if (categories == null || categories.Length == 0)
                return false;

            ElementFilter filter = CategoryFilter(categories);
            foreach (ElementId id in AddedAndModified())
            {
                if (Passes(filter, id))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Whether an element the change added or modified is of the given type. True
        /// where the change cannot be described element by element; an element which
        /// does not load does not count.
        /// </summary>
        public bool Touches<T>() where T : Element
        {
            if (Whole)
                return true;

            foreach (Element element in Changed())
            {
                if (element is T)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Adds and modifications of the given categories. Empty where the change was
        /// for the whole document, where which elements it added and modified could not
        /// be said.
        /// </summary>
        public List<ElementId> ChangedOf(params BuiltInCategory[] categories)
        {
            // Empty rather than everything for a whole-document change, as the summary says, so
            // callers must check Whole themselves.
            if (Whole || categories == null || categories.Length == 0)
                return new List<ElementId>();

            return ChangedOf(CategoryFilter(categories));
        }

        /// <summary>
        /// Whether an element the change added or modified passes the given filter —
        /// a watch's own rules (see <see cref="WatchFilters"/>). True where the change
        /// cannot be described element by element; an element which cannot be tested
        /// does not count.
        /// </summary>
        public bool Touches(ElementFilter filter)
        {
            if (Whole)
                return true;

            if (filter == null)
                return false;

            foreach (ElementId id in AddedAndModified())
            {
                if (Passes(filter, id))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Whether an element the change added or modified is an instance of one of the
        /// given classes. True where the change is for the whole document; classes
        /// Revit's class filter rejects are checked against the loaded elements.
        /// </summary>
        public bool Touches(params System.Type[] classes)
        {
            if (Whole)
                return true;

            if (classes == null || classes.Length == 0)
                return false;

            List<System.Type> readable;
            ElementFilter filter = ClassFilter(classes, out readable);
            // The filter is tried first since it works on ids; only classes it cannot express
            // force loading the elements.
            if (filter != null && Touches(filter))
                return true;

            // Every class was handled by the filter, so no element needs to be loaded.
            if (readable == null)
                return false;

            foreach (Element element in Changed())
            {
                if (IsAny(element, readable))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// The adds and modifications which pass the filter — see
        /// <see cref="ChangedOf(BuiltInCategory[])"/>.
        /// </summary>
        public List<ElementId> ChangedOf(ElementFilter filter)
        {
            List<ElementId> ids = new List<ElementId>();
            if (Whole || filter == null)
                return ids;

            foreach (ElementId id in AddedAndModified())
            {
                if (Passes(filter, id))
                    ids.Add(id);
            }

            return ids;
        }

        /// <summary>
        /// The adds and modifications which are instances of the given classes — see
        /// <see cref="Touches(System.Type[])"/>.
        /// </summary>
        public List<ElementId> ChangedOf(params System.Type[] classes)
        {
            List<ElementId> ids = new List<ElementId>();
            if (Whole || classes == null || classes.Length == 0)
                return ids;

            List<System.Type> readable;
            ElementFilter filter = ClassFilter(classes, out readable);

            // The classes Revit's class filter accepts are tested by the filter; the rest
            // are checked element by element, as Touches(params Type[]) does.
            HashSet<long> got = new HashSet<long>();
            if (filter != null)
            {
                foreach (ElementId id in AddedAndModified())
                {
                    if (Passes(filter, id) && got.Add(Number(id)))
                        ids.Add(id);
                }
            }

            if (readable == null)
                return ids;

            foreach (Element element in Changed())
            {
                if (!IsAny(element, readable))
                    continue;

                ElementId id;
                // A loaded element can be invalidated after it was read, so reading its id can
                // throw.
                try { id = element.Id; }
                catch { continue; }

                if (id != null && got.Add(Number(id)))
                    ids.Add(id);
            }

            return ids;
        }

        /// <summary>
        /// The added and modified elements of the given type that still load. Empty where the
        /// change was for the whole document.
        /// </summary>
        public List<T> Changed<T>() where T : Element
        {
            return Changed().OfType<T>().ToList();
        }

        // The change by number, free of Revit objects — see ChangeSet.
        internal ChangeSet Set
        {
            get { return _set; }
        }

        private IEnumerable<ElementId> AddedAndModified()
        {
            foreach (ElementId id in Added)
                yield return id;
            foreach (ElementId id in Modified)
                yield return id;
        }

        // The elements the change reports being added and modified, read once and kept
        // for filtering against: an element which is not there by the time the
        // notification is delivered simply contributes nothing.
        private List<Element> Changed()
        {
            if (_changed != null)
                return _changed;

            _changed = new List<Element>();
            // A whole-document change names no elements, so the cached list stays empty.
            if (Whole || Document == null)
                return _changed;

            foreach (ElementId id in AddedAndModified())
            {
                Element element;
                // An id the document can no longer resolve is skipped rather than stopping the
                // read.
                try { element = Document.GetElement(id); }
                catch { continue; }

                if (element != null)
                    _changed.Add(element);
            }

            return _changed;
        }

        // A filter over the classes Revit's class filter accepts; the classes it
        // rejects are set apart, for the caller to check element by element.
        private static ElementFilter ClassFilter(System.Type[] classes, out List<System.Type> readable)
        {
            readable = null;

            List<ElementFilter> filters = new List<ElementFilter>();
            foreach (System.Type type in classes)
            {
                if (type == null)
                    continue;

                // ElementClassFilter throws for a class it does not support; such a class is set
                // apart for checking element by element.
                try { filters.Add(new ElementClassFilter(type)); }
                catch
                {
                    if (readable == null)
                        readable = new List<System.Type>();
                    readable.Add(type);
                }
            }

            // Null when every class was rejected or null; callers then rely on readable alone.
            if (filters.Count == 0)
                return null;

            if (filters.Count == 1)
                return filters[0];

            return new LogicalOrFilter(filters);
        }

        private static bool IsAny(Element element, List<System.Type> types)
        {
            foreach (System.Type type in types)
            {
                if (type.IsInstanceOfType(element))
                    return true;
            }
            return false;
        }

        private static ElementFilter CategoryFilter(BuiltInCategory[] categories)
        {
            if (categories.Length == 1)
                return new ElementCategoryFilter(categories[0]);

            // Reached only with two or more categories, since callers return first on an empty
            // array.
            return new ElementMulticategoryFilter(categories);
        }

        private bool Passes(ElementFilter filter, ElementId id)
        {
            // A filter which throws for an id counts as not passing.
            try { return Document != null && filter.PassesFilter(Document, id); }
            catch { return false; }
        }

        private bool Exists(ElementId id)
        {
            if (Document == null)
                return false;

            try
            {
                Element element = Document.GetElement(id);
                return element != null && element.IsValidObject;
            }
            catch
            {
                return false;
            }
        }

        private IReadOnlyList<ElementId> Ids(ChangeKind kind)
        {
            List<long> numbers = _set.Of(kind);
            List<ElementId> ids = new List<ElementId>(numbers.Count);
            foreach (long number in numbers)
            {
                ElementId id = Id(number);
                if (id != null)
                    ids.Add(id);
            }
            return ids;
        }

        // Element ids are 32-bit values carried in a long; a number which does not fit
        // in an id gives no id.
        internal static long Number(ElementId id)
        {
            // IntegerValue is 32-bit, so every number made here fits back into an id.
            return id.IntegerValue;
        }

        internal static ElementId Id(long number)
        {
            // Only numbers made from a 32-bit id round-trip; anything outside that range gives
            // null rather than a truncated id.
            if (number > int.MaxValue || number < int.MinValue)
                return null;

            return new ElementId((int)number);
        }
    }
}

/*
 * Wraps a Batching.ChangeTracker for one Revit document and answers which elements were added,
 * modified or deleted. Id lists are read lazily from the tracker by state and cached, and the
 * elements looked up for type tests are cached too. The Whole flag short-circuits most queries:
 * the "Has" checks answer true, while the "Get" lists come back empty. Filter queries run each
 * added or modified id through Revit's PassesFilter against the document, and an exception counts
 * as no match. Class queries use an ElementClassFilter where Revit accepts the type, and a direct
 * instance test on loaded elements where it does not.
 */
using Autodesk.Revit.DB;

namespace App.Store;

/// <summary>
/// The element changes of one episode of transactions in a document, as recorded by the change tracker.
/// Lists read from the tracker and elements read from the document are cached.
/// </summary>
public sealed class ChangeSet2
{
    /// <summary>
    /// Never null after construction, because a fresh empty tracker is substituted when none is
    /// passed in.
    /// </summary>
    private readonly global::Batching.ChangeTracker _set;
    /// <summary>
    /// Null means the Added list has not been read yet; the Modified and Deleted fields below
    /// follow the same rule.
    /// </summary>
    private System.Collections.Generic.IReadOnlyList<ElementId> _added;
    private System.Collections.Generic.IReadOnlyList<ElementId> _modified;
    private System.Collections.Generic.IReadOnlyList<ElementId> _deleted;
    /// <summary>
    /// Built on the first ChangedElements call and reused after that, so it is never refreshed.
    /// </summary>
    private System.Collections.Generic.List<Element> _changed;
    private ElementFilter _modelInstances;
    /// <summary>
    /// Separates "not read yet" from "read, and the result was null", so a null filter is cached
    /// instead of being rebuilt on every access.
    /// </summary>
    private bool _modelInstancesRead;

    internal ChangeSet2(Document document, global::Batching.ChangeTracker ele)
    {
        Document = document;
        _set = ele ?? new global::Batching.ChangeTracker();
    }

    /// <summary>The document these changes describe.</summary>
    public Document Document { get; }

    /// <summary>Whether the whole document has to be treated as changed.</summary>
    public bool Whole => _set.Whole;

    /// <summary>Whether any linked document changed.</summary>
    public bool Links => _set.Links;

    /// <summary>The paths of the linked models that changed.</summary>
    public System.Collections.Generic.IReadOnlyList<string> LinkPaths => _set.LinkPaths;

    /// <summary>Whether anything in the episode was undone.</summary>
    public bool Undone => (_set.Ops & global::Batching.TransactOps.Undone) != 0;

    /// <summary>Whether anything in the episode was redone.</summary>
    public bool Redone => (_set.Ops & global::Batching.TransactOps.Redone) != 0;

    public int Events => _set.Events;

    /// <summary>Names of the transactions involved, presented as given.</summary>
    public System.Collections.Generic.IReadOnlyList<string> TransactionNames => _set.Names;

    /// <summary>
    /// Every recorded step, in the order they happened.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<global::Batching.OperationStep> Steps => _set.Steps;

    public int StepsDropped => _set.StepsDropped;

    /// <summary>
    /// Passes the names straight to the tracker's NetUndoCount; both the count and the complete
    /// flag come from it unchanged.
    /// </summary>
    public int CountMatchingNames(System.Collections.Generic.ICollection<string> names, out bool complete)
    {
        return _set.NetUndoCount(names, out complete);
    }

    /// <summary>
    /// Delegates to the tracker's IsFullyUndoable with the same names.
    /// </summary>
    public bool MatchesAnyName(System.Collections.Generic.ICollection<string> names)
    {
        return _set.IsFullyUndoable(names);
    }

    /// <summary>The filter for model instances in the document, read once.</summary>
    public ElementFilter ModelInstances
    {
        get
        {
            if (_modelInstancesRead) {
                return _modelInstances;
            }
            _modelInstancesRead = true;
            _modelInstances = ModelInstanceFilter.Build(Document);
            return _modelInstances;
        }
    }

    /// <summary>
    /// Deletions never count here. With a model-instance filter, only added or modified elements
    /// that pass it count; with no filter, any added or modified id counts.
    /// </summary>
    public bool HasAnyChanges()
    {
        if (Whole) {
            return true;
        }
        ElementFilter filter = ModelInstances;
        if (filter != null) {
            return HasChangesMatching(filter);
        }
        return Added.Count > 0 || Modified.Count > 0;
    }

    /// <summary>
    /// string.Join returns an empty string when the tracker holds no reasons.
    /// </summary>
    public string Reason => string.Join(la.Messages.ReasonSeparator(), _set.Reasons);

    /// <summary>
    /// Converted once from the tracker's long ids; later changes to the tracker do not show up in
    /// the cached list.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<ElementId> Added => _added ??= IdsWith(global::Batching.ElementState.Added);

    public System.Collections.Generic.IReadOnlyList<ElementId> Modified => _modified ??= IdsWith(global::Batching.ElementState.Modified);

    public System.Collections.Generic.IReadOnlyList<ElementId> Deleted => _deleted ??= IdsWith(global::Batching.ElementState.Deleted);

    /// <summary>
    /// Uses the tracker's count so the Deleted list does not have to be built.
    /// </summary>
    public bool HasDeleted => Whole || _set.CountWithState(global::Batching.ElementState.Deleted) > 0;

    public bool IsDeleted(ElementId id)
    {
        if (id == null) {
            return false;
        }
        // Under Whole the tracker's states are not consulted; an id counts as deleted when the
        // document no longer yields a valid element for it.
        if (Whole) {
            return !Exists(id);
        }
        return _set.StateOf(ToLongId(id)) == global::Batching.ElementState.Deleted;
    }

    public bool IsAdded(ElementId id)
    {
        // Unlike the other Is checks, this one does not short-circuit on Whole and answers only
        // from the tracker's state.
        return id != null && _set.StateOf(ToLongId(id)) == global::Batching.ElementState.Added;
    }

    public bool IsModified(ElementId id)
    {
        if (id == null) {
            return false;
        }
        return Whole || _set.StateOf(ToLongId(id)) == global::Batching.ElementState.Modified;
    }

    public bool IsChanged(ElementId id)
    {
        if (id == null) {
            return false;
        }
        // Any nonzero state counts, so a deleted id is reported as changed as well.
        return Whole || _set.StateOf(ToLongId(id)) != 0;
    }

    /// Whether any of these elements was deleted.
    public bool ContainsDeleted(System.Collections.Generic.IEnumerable<ElementId> ids)
    {
        // HasDeleted is checked first so the loop is skipped when nothing was deleted.
        if (ids == null || !HasDeleted) {
            return false;
        }
        foreach (ElementId id in ids) {
            if (IsDeleted(id)) {
                return true;
            }
        }
        return false;
    }

    public System.Collections.Generic.List<ElementId> FilterDeleted(System.Collections.Generic.IEnumerable<ElementId> ids)
    {
        System.Collections.Generic.List<ElementId> list = new();
        if (ids == null || !HasDeleted) {
            return list;
        }
        foreach (ElementId id in ids) {
            if (IsDeleted(id)) {
                list.Add(id);
            }
        }
        return list;
    }

    /// <summary>
    /// Whether any changed element belongs to one of the given categories.
    /// </summary>
    public bool HasChangesInCategories(params BuiltInCategory[] categories)
    {
        if (Whole) {
            return true;
        }
        if (categories == null || categories.Length == 0) {
            return false;
        }
        // The filter is built once per call and reused for every id.
        ElementFilter elementFilter = BuildCategoryFilter(categories);
        foreach (ElementId id in ChangedIds()) {
            if (Passes(elementFilter, id)) {
                return true;
            }
        }
        return false;
    }

    /// Whether any changed element is of the given .NET type.
    public bool HasChangeOfType<element>() where element : Element
    {
        if (Whole) {
            return true;
        }
        // Loads the changed elements from the document on the first call; those lookups are then
        // cached for later type queries.
        foreach (Element change in ChangedElements()) {
            if (change is element) {
                return true;
            }
        }
        return false;
    }

    /// <summary>Every changed element of the given .NET type.</summary>
    public System.Collections.Generic.List<element> GetChangesOfType<element>() where element : Element
    {
        System.Collections.Generic.List<element> list = new();
        foreach (Element change in ChangedElements()) {
            element val = (change as element);
            if (val != null) {
                list.Add(val);
            }
        }
        return list;
    }

    /// <summary>
    /// The ids of the changed elements of the given categories.
    /// </summary>
    /// <remarks>
    /// Whole answers nothing, and an empty result is returned rather than null.
    /// </remarks>
    public System.Collections.Generic.List<ElementId> GetChangesInCategories(params BuiltInCategory[] categories)
    {
        // Whole yields an empty list here, while HasChangesInCategories answers true under Whole.
        if (Whole || categories == null || categories.Length == 0) {
            return new System.Collections.Generic.List<ElementId>();
        }
        return GetChangesMatching(BuildCategoryFilter(categories));
    }

    public bool HasChangesMatching(ElementFilter filter)
    {
        if (Whole) {
            return true;
        }
        if (filter == null) {
            return false;
        }
        foreach (ElementId id in ChangedIds()) {
            if (Passes(filter, id)) {
                return true;
            }
        }
        return false;
    }

    public bool HasChangesOfClass(params System.Type[] classes)
    {
        if (Whole) {
            return true;
        }
        if (classes == null || classes.Length == 0) {
            return false;
        }
        System.Collections.Generic.List<System.Type> rejected;
        // Accepted classes are tested through Revit's filter; any rejected types are then checked
        // directly against the loaded elements.
        ElementFilter elementFilter = BuildClassFilter(classes, out rejected);
        if (elementFilter != null && HasChangesMatching(elementFilter)) {
            return true;
        }
        if (rejected == null) {
            return false;
        }
        foreach (Element element in ChangedElements()) {
            if (IsInstanceOfAny(element, rejected)) {
                return true;
            }
        }
        return false;
    }

    /// <summary>The ids of the changed elements that pass a caller-supplied filter.</summary>
    public System.Collections.Generic.List<ElementId> GetChangesMatching(ElementFilter filter)
    {
        System.Collections.Generic.List<ElementId> list = new();
        if (Whole || filter == null) {
            return list;
        }
        foreach (ElementId id in ChangedIds()) {
            if (Passes(filter, id)) {
                list.Add(id);
            }
        }
        return list;
    }

    /// <summary>The ids of the changed elements whose .NET type is one of the given classes.</summary>
    /// <remarks>
    /// Duplicates are removed. Classes that cannot be turned into a class filter are tested
    /// on the changed elements directly.
    /// </remarks>
    public System.Collections.Generic.List<ElementId> GetChangesOfClass(params System.Type[] classes)
    {
        System.Collections.Generic.List<ElementId> list = new();
        if (Whole || classes == null || classes.Length == 0) {
            return list;
        }
        System.Collections.Generic.List<System.Type> rejected;
        ElementFilter elementFilter = BuildClassFilter(classes, out rejected);
        // Long ids already listed, kept across both passes. For example, an element that passes
        // the filter for class A and is also an instance of rejected type B is listed only once.
        System.Collections.Generic.HashSet<long> hashSet = new();
        if (elementFilter != null) {
            foreach (ElementId id in ChangedIds()) {
                if (Passes(elementFilter, id) && hashSet.Add(ToLongId(id))) {
                    list.Add(id);
                }
            }
        }
        if (rejected == null) {
            return list;
        }
        foreach (Element element in ChangedElements()) {
            if (!IsInstanceOfAny(element, rejected)) {
                continue;
            }
            ElementId elementId;
            // Reading Id can throw, for instance on an element that is no longer valid; such
            // elements are skipped.
            try {
                elementId = element.Id;
            } catch {
                continue;
            }
            if (elementId != null && hashSet.Add(ToLongId(elementId))) {
                list.Add(elementId);
            }
        }
        return list;
    }

    /// <summary>
    /// Exposes the underlying tracker inside the assembly.
    /// </summary>
    internal global::Batching.ChangeTracker Set => _set;

    /// <summary>
    /// Every element that may have changed: the added ones first, then the modified ones.
    /// </summary>
    private System.Collections.Generic.IEnumerable<ElementId> ChangedIds()
    {
        // Deleted ids are never yielded, so the filter and type queries look only at added and
        // modified elements.
        foreach (ElementId added in Added) {
            yield return added;
        }
        foreach (ElementId modified in Modified) {
            yield return modified;
        }
    }

    /// <summary>
    /// Under Whole, or with no document, an empty list is cached and returned. Ids whose lookup
    /// throws or returns null are left out.
    /// </summary>
    private System.Collections.Generic.List<Element> ChangedElements()
    {
        if (_changed != null) {
            return _changed;
        }
        _changed = new System.Collections.Generic.List<Element>();
        if (Whole || Document == null) {
            return _changed;
        }
        foreach (ElementId id in ChangedIds()) {
            Element element;
            try {
                element = Document.GetElement(id);
            } catch {
                continue;
            }
            if (element != null) {
                _changed.Add(element);
            }
        }
        return _changed;
    }

    /// <summary>
    /// Null types are ignored, and types whose ElementClassFilter constructor throws go into
    /// rejected, which stays null when nothing is rejected. Returns null when no filter was made,
    /// the single filter when there is one, and an OR of all of them otherwise. For example, [Wall,
    /// null, X], where X throws, gives the Wall filter with rejected = [X].
    /// </summary>
    private static ElementFilter BuildClassFilter(System.Type[] classes, out System.Collections.Generic.List<System.Type> rejected)
    {
        rejected = null;
        System.Collections.Generic.List<ElementFilter> list = new();
        foreach (System.Type type in classes) {
            if (type != null) {
                try {
                    list.Add(new ElementClassFilter(type));
                } catch {
                    if (rejected == null) {
                        rejected = new System.Collections.Generic.List<System.Type>();
                    }
                    rejected.Add(type);
                }
            }
        }
        if (list.Count == 0) {
            return null;
        }
        if (list.Count != 1) {
            return new LogicalOrFilter(list);
        }
        return list[0];
    }

    /// <summary>
    /// IsInstanceOfType also matches subclasses of each listed type.
    /// </summary>
    private static bool IsInstanceOfAny(Element element, System.Collections.Generic.List<System.Type> types)
    {
        foreach (System.Type type in types) {
            if (type.IsInstanceOfType(element)) {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Callers ensure categories is non-empty. A single category gets an ElementCategoryFilter; two
    /// or more get an ElementMulticategoryFilter.
    /// </summary>
    private static ElementFilter BuildCategoryFilter(BuiltInCategory[] categories)
    {
        if (categories.Length != 1) {
            return new ElementMulticategoryFilter(categories);
        }
        return new ElementCategoryFilter(categories[0]);
    }

    /// <summary>
    /// Returns false when there is no document or when PassesFilter throws.
    /// </summary>
    private bool Passes(ElementFilter filter, ElementId id)
    {
        try {
            return Document != null && filter.PassesFilter(Document, id);
        } catch {
            return false;
        }
    }

    /// <summary>
    /// An element that was looked up but is no longer valid counts as missing, and so does one
    /// whose lookup throws.
    /// </summary>
    private bool Exists(ElementId id)
    {
        if (Document == null) {
            return false;
        }
        try {
            Element element = Document.GetElement(id);
            return element != null && element.IsValidObject;
        } catch {
            return false;
        }
    }

    /// <summary>
    /// Keeps the tracker's order of ids and adds each one as an ElementId.
    /// </summary>
    private System.Collections.Generic.IReadOnlyList<ElementId> IdsWith(global::Batching.ElementState state)
    {
        System.Collections.Generic.List<long> list2 = _set.IdsWithState(state);
        System.Collections.Generic.List<ElementId> list = new(list2.Count);
        System.Collections.Generic.List<long>.Enumerator enumerator = list2.GetEnumerator();
        while (enumerator.MoveNext()) {
            long current = enumerator.Current;
            ElementId item = FromLongId(current);
            if (item != null) {
                list.Add(item);
            }
        }
        return list;
    }

    /// <summary>
    /// The caller must pass a non-null id; every caller here checks for null first.
    /// </summary>
    internal static long ToLongId(ElementId id)
    {
        return id.Value;
    }

    /// <summary>
    /// Builds the ElementId straight from the long value stored by the tracker.
    /// </summary>
    internal static ElementId FromLongId(long value)
    {
        return new ElementId(value);
    }
}

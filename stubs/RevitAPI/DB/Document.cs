// Stand-in for Revit's API: a plain in-memory model, not Revit.
// Host-side set-up: `new Document(title)` makes an empty model; `Add(element)` puts an element in it,
// gives it the next id and registers its category in `Settings.Categories`.
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.ApplicationServices;

namespace Autodesk.Revit.DB
{
    /// <summary>A model: its elements by id.</summary>
    public partial class Document
    {
        private readonly Dictionary<ElementId, Element> _elements = new Dictionary<ElementId, Element>();
        private readonly List<FailureMessageAccessor> _failures = new List<FailureMessageAccessor>();
        private long _nextId = 100000;

        public Document(string title)
        {
            Title = title;
        }

        public string Title { get; set; }

        public string PathName { get; set; } = string.Empty;

        public bool IsWorkshared { get; set; }

        /// <summary>Host-side set-up: the central model's path of a workshared document.</summary>
        public string CentralPath { get; set; }

        public bool IsLinked { get; set; }

        public bool IsFamilyDocument { get; set; }

        public bool IsReadOnly { get; set; }

        public bool IsValidObject { get; private set; } = true;

        public Application Application { get; set; }

        public Settings Settings { get; } = new Settings();

        private BindingMap _bindings;

        /// <summary>The project's parameters and the categories each is bound to.</summary>
        public BindingMap ParameterBindings => _bindings ?? (_bindings = new BindingMap(this));

        private readonly WorksetTable _worksets = new WorksetTable();

        public WorksetTable GetWorksetTable() => _worksets;

        public WorksetId GetWorksetId(ElementId id) => GetElement(id)?.WorksetId ?? WorksetId.InvalidWorksetId;

        /// <summary>The transaction now open on this document, if any.</summary>
        public Transaction OpenTransaction { get; internal set; }

        public bool IsModifiable => OpenTransaction != null;

        /// <summary>The view the user is on; UIDocument.ActiveView sets it.</summary>
        public View ActiveView { get; internal set; }

        internal IEnumerable<Element> Elements => _elements.Values;

        /// <summary>Host-side set-up: adds the element, gives it an id and returns it.</summary>
        public T Add<T>(T element)
            where T : Element
        {
            element.Id = new ElementId(_nextId++);
            element.Document = this;
            _elements[element.Id] = element;
            Undo(() =>
            {
                _elements.Remove(element.Id);
                element.MarkDeleted();
            });
            if (element.Category != null && !Settings.Categories.Contains(element.Category))
            {
                Settings.Categories.Add(element.Category);
            }

            return element;
        }

        /// <summary>The phases, in the order they were added.</summary>
        public PhaseArray Phases => new PhaseArray(_elements.Values.OfType<Phase>().OrderBy(p => p.Id.Value));

        public Element GetElement(ElementId id)
        {
            return id != null && _elements.TryGetValue(id, out Element element) ? element : null;
        }

        public ICollection<ElementId> Delete(ElementId id)
        {
            if (id == null || !_elements.TryGetValue(id, out Element element))
            {
                return new List<ElementId>();
            }

            if (!element.CanBeDeleted)
            {
                throw new Autodesk.Revit.Exceptions.ArgumentException("The element " + id + " cannot be deleted.");
            }

            _elements.Remove(id);
            element.MarkDeleted();
            Undo(() =>
            {
                _elements[id] = element;
                element.Restore();
            });

            // What goes with the element (its tags, dimensions, inserts, sketch) is deleted with it.
            var deleted = new List<ElementId> { id };
            foreach (Element dependent in _elements.Values.Where(e => e.DependsOn == id).ToList())
            {
                deleted.AddRange(Delete(dependent.Id));
            }

            return deleted;
        }

        // What the open transactions did, innermost last, as the steps that undo it.
        private readonly List<List<System.Action>> _undo = new List<List<System.Action>>();

        internal void Undo(System.Action step)
        {
            if (_undo.Count > 0)
            {
                _undo[_undo.Count - 1].Add(step);
            }
        }

        internal void BeginUndo() => _undo.Add(new List<System.Action>());

        /// <summary>Ends the innermost transaction: kept, its steps join the enclosing one; else they run, last first.</summary>
        internal void EndUndo(bool keep)
        {
            if (_undo.Count == 0)
            {
                return;
            }

            List<System.Action> steps = _undo[_undo.Count - 1];
            _undo.RemoveAt(_undo.Count - 1);
            if (keep)
            {
                Undo(() => steps.AsEnumerable().Reverse().ToList().ForEach(step => step()));
                return;
            }

            for (int i = steps.Count - 1; i >= 0; i--)
            {
                steps[i]();
            }
        }

        public ICollection<ElementId> Delete(ICollection<ElementId> elementIds)
        {
            // As in Revit, a set with an element that cannot be deleted is refused whole.
            if (elementIds.Any(id => GetElement(id) is Element e && !e.CanBeDeleted))
            {
                throw new Autodesk.Revit.Exceptions.ArgumentException("One of the elements cannot be deleted.");
            }

            return elementIds.SelectMany(id => Delete(id)).ToList();
        }

        public ModelPath GetWorksharingCentralModelPath()
        {
            if (!IsWorkshared)
            {
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The document is not workshared.");
            }

            return string.IsNullOrEmpty(CentralPath) ? null : new ModelPath(CentralPath);
        }

        /// <summary>Loads the family file as a Family element; false when the existing one is kept.</summary>
        public bool LoadFamily(string filename, IFamilyLoadOptions familyLoadOptions, out Family family)
        {
            family = null;
            CheckModifiable();

            if (!System.IO.File.Exists(filename))
            {
                throw new Autodesk.Revit.Exceptions.ArgumentException("The file " + filename + " does not exist.");
            }

            string name = System.IO.Path.GetFileNameWithoutExtension(filename);
            Family existing = _elements.Values.OfType<Family>().FirstOrDefault(f => f.Name == name);
            if (existing != null)
            {
                if (familyLoadOptions == null || !familyLoadOptions.OnFamilyFound(false, out _))
                {
                    return false;
                }

                family = existing;
                return true;
            }

            family = Add(new Family { Name = name });
            return true;
        }

        /// <summary>Host-side set-up: a failure the open transaction meets when it commits.</summary>
        public void PostFailure(string description, FailureSeverity severity, bool hasResolutions, params ElementId[] failing)
        {
            _failures.Add(new FailureMessageAccessor(description, severity, failing, hasResolutions));
        }

        internal FailuresAccessor TakeFailures(Transaction transaction)
        {
            var failures = new FailuresAccessor(this, transaction, new List<FailureMessageAccessor>(_failures));
            _failures.Clear();
            return failures;
        }

        /// <summary>Materials and types that no element, category or type refers to (every category when none is given).</summary>
        public ISet<ElementId> GetUnusedElements(ISet<ElementId> categories)
        {
            var used = new HashSet<ElementId>(_elements.Values.SelectMany(e => e.GetMaterialIds(false).Concat(e.GetMaterialIds(true)).Append(e.TypeId)));
            used.UnionWith(Settings.Categories.SelectMany(c => new[] { c }.Concat(c.SubCategories)).Where(c => c.Material != null).Select(c => c.Material.Id));
            return new HashSet<ElementId>(_elements.Values.Where(e => (e is Material || e is ElementType) && !used.Contains(e.Id)
                && (categories.Count == 0 || (e.Category != null && categories.Contains(e.Category.Id)))).Select(e => e.Id));
        }

        /// <summary>Host-side: the document is closed; its object is no longer valid.</summary>
        public void Close()
        {
            IsValidObject = false;
        }
    }

    /// <summary>A document's settings: its categories.</summary>
    public class Settings
    {
        public Categories Categories { get; } = new Categories();
    }
}

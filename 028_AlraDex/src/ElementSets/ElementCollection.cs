/*
 * Holds host elements of type T in a TrackedSet keyed by their numeric id, converting ids both
 * ways through ChangeSet2. Elements are kept current by passing a ChangeSet2's tracker to Sync,
 * with lookups in the change's document. RemoveInvalid fetches elements again from the document
 * remembered from the first added element or the first tracked change.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using App.Store;
using Autodesk.Revit.DB;
using Batching;

namespace ElementSets
{
    public sealed class ElementCollection<T> : IElementCollection where T : Element
    {
        /// <summary>
        /// The first document seen. ReplaceAll resets it, and Add and TrackFiltered fill it only
        /// while it is null.
        /// </summary>
        private Document _document;
        private readonly TrackedSet<T> _set = new();

        public ReadOnlyCollection<T> Items => _set.Items;

        public int Count => _set.Count;

        public IEnumerable<ElementId> Ids
        {
            get
            {
                foreach (long number in _set.Numbers)
                {
                    // Numbers that do not convert to an id are skipped.
                    ElementId id = ChangeSet2.FromLongId(number);
                    if (id != null)
                    {
                        yield return id;
                    }
                }
            }
        }

        public void ReplaceAll(IEnumerable<T> elements)
        {
            _set.Clear();
            _document = null;
            if (elements == null)
            {
                return;
            }

            foreach (T element in elements)
            {
                Add(element);
            }
        }

        public bool Add(T element)
        {
            if (element == null)
            {
                return false;
            }

            ElementId id;
            Document document;
            // Reading validity, id or document can throw for elements that are gone, and any such
            // failure refuses the element.
            try
            {
                if (!element.IsValidObject)
                {
                    return false;
                }

                id = element.Id;
                document = element.Document;
            }
            catch
            {
                return false;
            }

            // A null id or an id already held refuses the element, and its document is then not
            // captured.
            if (id == null || !_set.Add(element, ChangeSet2.ToLongId(id)))
            {
                return false;
            }

            if (_document == null)
            {
                _document = document;
            }

            return true;
        }

        public ChangeSet Track(ChangeSet2 changes)
        {
            return TrackFiltered(changes, null);
        }

        public ChangeSet TrackFiltered(ChangeSet2 changes, Func<T, bool> filter)
        {
            if (changes == null || changes.Document == null)
            {
                return new ChangeSet();
            }

            Document document = changes.Document;
            if (_document == null)
            {
                _document = document;
            }

            // Lookups use the change's document, not the stored one.
            return _set.Sync(changes.Set, IsValid, number => Resolve(document, number), filter);
        }

        public bool HasChanges(ChangeSet2 changes, bool includeModified = true)
        {
            return changes != null && _set.HasChanges(changes.Set, includeModified);
        }

        public int RemoveInvalid()
        {
            Document document = _document;
            // With no stored document, invalid elements can only be removed, never fetched again.
            Func<long, T> resolve = document == null ? null : number => Resolve(document, number);
            return _set.RemoveMissing(IsValid, resolve);
        }

        public int RemoveWhere(Func<T, bool> predicate, bool remember = false)
        {
            return _set.RemoveWhere(predicate, remember);
        }

        private static bool IsValid(T element)
        {
            try
            {
                return element != null && element.IsValidObject;
            }
            catch
            {
                return false;
            }
        }

        private static T Resolve(Document document, long number)
        {
            ElementId id = ChangeSet2.FromLongId(number);
            if (id == null)
            {
                return null;
            }

            try
            {
                // The as cast turns an element of another type into null, so it is treated as
                // missing.
                T element = document.GetElement(id) as T;
                return element == null || !element.IsValidObject ? null : element;
            }
            catch
            {
                return null;
            }
        }
    }
}

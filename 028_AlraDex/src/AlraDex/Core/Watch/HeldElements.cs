using System;
using System.Collections.Generic;

using Autodesk.Revit.DB;

namespace AlraDex.Core.Watch
{
    /// <summary>
    /// The current elements a watch holds on to, by element number, refreshed from
    /// each change.
    /// </summary>
    /// <typeparam name="T">The Revit element type being held.</typeparam>
    public sealed partial class HeldElements<T> : IHeldElements where T : Element
    {
        /// <summary>
        /// Items and numbers are kept by the set in parallel, so position i of Items and of the
        /// set's numbers always name the same element.
        /// </summary>
        private readonly HeldSet<T> _set = new HeldSet<T>();
        /// <summary>
        /// The document the held elements belong to, taken from the first element added or the
        /// first change synced; only it is used to read dropped elements back.
        /// </summary>
        private Document _document;

        /// <summary>
        /// The currently held elements. The view reflects the collection, so it is the
        /// stable thing to hand to code which holds it across changes.
        /// </summary>
        public System.Collections.ObjectModel.ReadOnlyCollection<T> Items
        {
            get { return _set.Items; }
        }

        /// <summary>How many elements are held.</summary>
        public int Count
        {
            get { return _set.Count; }
        }

        /// <summary>The ids of the held elements — the part which needs no Revit object.</summary>
        public IEnumerable<ElementId> Ids
        {
            get
            {
                // A number outside the 32-bit range gives no id and is skipped, so Ids may yield
                // fewer entries than Count.
                foreach (long number in _set.Numbers)
                {
                    ElementId id = ModelChange.Id(number);
                    if (id != null)
                        yield return id;
                }
            }
        }

        /// <summary>
        /// Replaces what is held with the given elements, reading off their identity.
        /// This is the initial capture; later changes go through <see cref="Sync(ModelChange)"/>.
        /// </summary>
        public void Set(IEnumerable<T> elements)
        {
            // Clearing also forgets every remembered element, so a fresh capture never restores
            // one from an earlier capture.
            _set.Clear();
            // The document is reset so it is taken again from the first element of the new
            // capture.
            _document = null;
            if (elements == null)
                return;

            foreach (T element in elements)
                Add(element);
        }

        /// <summary>
        /// Adds one element by its identity.
        /// Returns false when it is already held or cannot be given an identity.
        /// </summary>
        public bool Add(T element)
        {
            if (element == null)
                return false;

            ElementId id;
            Document document;
            try
            {
                // An element which is no longer loaded can throw on any member, so validity is
                // checked first and every failure inside this block counts as not added.
                if (!element.IsValidObject)
                    return false;
                id = element.Id;
                document = element.Document;
            }
            catch
            {
                return false;
            }

            if (id == null)
                return false;

            if (!_set.Add(element, ModelChange.Number(id)))
                return false;

            // Only the first document seen is kept; elements from another document are still
            // added, but later reads go to this one.
            if (_document == null)
                _document = document;
            return true;
        }

        /// <summary>
        /// Brings what is held in line with a model change by identity: a deleted element
        /// is dropped and remembered for restoring, a changed one whose handle no longer
        /// loads is read again, and a remembered one the change brings back is held again.
        /// </summary>
        public HeldChange Sync(ModelChange change)
        {
            return Sync(change, null);
        }

        /// <summary>
        /// As <see cref="Sync(ModelChange)"/>, but a remembered element which loads again
        /// is held again only when <paramref name="fits"/> accepts it.
        /// </summary>
        public HeldChange Sync(ModelChange change, Func<T, bool> fits)
        {
            if (change == null || change.Document == null)
                return new HeldChange();

            Document document = change.Document;
            // A watch which started empty takes its document from the first change it syncs.
            if (_document == null)
                _document = document;

            // The lambdas capture this change's document, so reads during this sync go to the
            // document that reported the change, not to the stored one.
            return _set.Sync(change.Set,
                item => Alive(item),
                number => Fetch(document, number),
                fits);
        }

        /// <summary>
        /// Whether the change touches anything held at all — an element among those
        /// retained, or among those it stopped loading, which may come back on an undo.
        /// </summary>
        public bool Touches(ModelChange change, bool modified = true)
        {
            // With modified false, only deletions of held elements and the return of remembered
            // ones count.
            return change != null && _set.Touches(change.Set, modified);
        }

        /// <summary>
        /// Drops every held element which is no longer alive and cannot be read again,
        /// returning how many there were.
        /// </summary>
        public int DropDead()
        {
            Document document = _document;
            // Without a document nothing can be read back, so every dead element is dropped rather
            // than refreshed.
            return _set.DropDead(Alive,
                document == null ? (Func<long, T>)null : (number => Fetch(document, number)));
        }

        /// <summary>
        /// Drops every held element the caller's test rejects, returning how many were
        /// dropped. A failure of the test counts as a rejection.
        /// </summary>
        public int DropWhere(Func<T, bool> unfit, bool remember = false)
        {
            return _set.DropWhere(unfit, remember);
        }

        private static bool Alive(T element)
        {
            // Reading IsValidObject on a handle whose element has gone can throw, which is treated
            // as not alive.
            try { return element != null && element.IsValidObject; }
            catch { return false; }
        }
    }

    /// <summary>
    /// What a held collection did in answer to one model change.
    /// </summary>
    public sealed class HeldChange
    {
        /// <summary>
        /// Numbers of held elements which were dropped from the held set because the
        /// change deleted them or they could not be read again.
        /// </summary>
        public List<long> Deleted { get; } = new List<long>();

        /// <summary>
        /// Numbers of elements which are held again after loading again. They are back
        /// in the set at the place they were dropped from.
        /// </summary>
        public List<long> Restored { get; } = new List<long>();

        /// <summary>
        /// Whether elements which are held were added or modified by the change.
        /// </summary>
        public bool Modified { get; set; }

        /// <summary>
        /// Whether anything was dropped, restored or modified.
        /// </summary>
        public bool Any
        {
            // Modified can be true with no element actually replaced, since Sync sets it for any
            // held element reported added or modified.
            get { return Deleted.Count > 0 || Restored.Count > 0 || Modified; }
        }
    }
}

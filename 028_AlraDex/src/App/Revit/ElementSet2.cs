/*
 * Keeps a set of Revit elements of type T0 on top of a TrackedSet, tracked by a number derived
 * from each element id. Elements are checked for validity before they are added. The first
 * document seen is kept so that invalid entries can later be fetched again from it.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using App.Tracking;

namespace App.Revit {
  public sealed partial class ElementSet2<T0> : ITrackedElements where T0 : Element {
    readonly TrackedSet<T0> _set = new TrackedSet<T0>();
    Document _document;
    public System.Collections.ObjectModel.ReadOnlyCollection<T0> Items { get { return _set.Items; } }
    public int Count { get { return _set.Count; } }
    public IEnumerable<ElementId> Ids {
      get { foreach (long kd in _set.Numbers) { ElementId id = DocumentUpdate.ToElementId(kd); if (id != null) { yield return id; } } }
    }
    public void ReplaceAll(IEnumerable<T0> d) {
      _set.Clear();
      _document = null;
      if (d == null) {
        return;
      }
      foreach (T0 item in d) {
        this.Add(item);
      }
    }
    /// <summary>
    /// Rejects null elements, invalidated elements, elements whose properties throw, and any number
    /// already tracked; returns true only when the element was stored.
    /// </summary>
    public bool Add(T0 d) {
      if (d == null) {
        return false;
      }
      ElementId id;
      Document ee;
      try {
        if (!d.IsValidObject) {
          return false;
        }
        id = d.Id;
        ee = d.Document;
      } catch {
        return false;
      }
      if (id == null || !_set.Add(d, DocumentUpdate.ToNumber(id))) {
        return false;
      }
      if (_document == null) {
        _document = ee;
      }
      return true;
    }
    public ChangeReport Apply(DocumentUpdate d) {
      return this.ApplyFiltered(d, null);
    }
    public ChangeReport ApplyFiltered(DocumentUpdate d, Func<T0, bool> e) {
      if (d == null || d.Document == null) {
        return new ChangeReport();
      }
      Document ee = d.Document;
      if (_document == null) {
        _document = ee;
      }
      // Passes the update's change batch with a fetch lambda bound to the update's document, so
      // stale entries can be refetched and remembered ones restored.
      return _set.Apply(d.Set, IsValid, nm => Fetch(ee, nm), e);
    }
    public bool HasChanges(DocumentUpdate d, bool e = true) {
      return d != null && _set.HasChangesIn(d.Set, e);
    }
    public int PruneInvalid() {
      Document document = _document;
      // With no document known, fetch is null, so invalid entries are removed and remembered
      // rather than refetched.
      return _set.Refresh(IsValid, document == null ? (Func<long, T0>)null : (nm => Fetch(document, nm)));
    }
    public int Prune(Func<T0, bool> d, bool e = false) {
      return _set.RemoveWhere(d, e);
    }
    static bool IsValid(T0 d) {
      try {
        return d != null && d.IsValidObject;
      } catch {
        return false;
      }
    }
  }
}

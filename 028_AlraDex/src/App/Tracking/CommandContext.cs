/*
 * Holds the application, the document and three flags for one command call. It reads the active
 * view and selection only when the active UI document shows this same document. Revit API
 * exceptions are swallowed and turned into a null view or an empty selection.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace App.Tracking {
  public sealed class CommandContext {
    View _view;
    bool _viewRead;
    internal CommandContext(UIApplication aa,
               Document ab,
               bool ac,
               bool ad,
               bool ae) {
      App = aa;
      Document = ab;
      Returned = ac;
      ViewActivated = ad;
      InFront = ae;
    }
    public UIApplication App { get; }
    public Document Document { get; }
    public bool Returned { get; }
    public bool ViewActivated { get; }
    public bool InFront { get; }
    /// <summary>
    /// Read once and cached, including a null result, so later calls never query the UI again.
    /// </summary>
    public View ActiveView {
      get {
        if (_viewRead) {
          return _view;
        }
        _viewRead = true;
        try {
          UIDocument cd = App == null ? null : App.ActiveUIDocument;
          _view = cd != null && this.IsSameDocument(cd.Document) ? cd.ActiveView : null;
        } catch {
          _view = null;
        }
        return _view;
      }
    }
    public ICollection<ElementId> GetSelectedIds() {
      try {
        UIDocument cd = App == null ? null : App.ActiveUIDocument;
        if (cd != null && this.IsSameDocument(cd.Document)) {
          return cd.Selection.GetElementIds();
        }
      } catch {
      }
      // Also returned when the active UI document belongs to a different document.
      return new List<ElementId>();
    }
    bool IsSameDocument(Document aa) {
      try {
        return Document != null && aa != null && Document.Equals(aa);
      } catch {
        return false;
      }
    }
  }
}

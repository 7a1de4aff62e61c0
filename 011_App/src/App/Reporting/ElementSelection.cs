/*
 * Groups element ids, two internal element lists, text lines and three counters in readonly
 * fields; the lists are created once and filled in place, while counters stay assignable.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace App.Reporting {
  public sealed class ElementSelection {
    public readonly List<ElementId> From = new List<ElementId>();
    internal readonly List<Element> Owners = new List<Element>();
    internal readonly List<Element> Free = new List<Element>();
    public readonly List<string> BusyLines = new List<string>();
    public readonly List<string> Styles = new List<string>();
    public int Types;
    public int Instances;
    public int Busy;
  }
}

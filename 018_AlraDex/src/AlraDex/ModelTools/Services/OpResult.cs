/*
 * CleanupTarget holds one cleanup group's kind, label, hint and ids, with Count and Display
 * computed from Ids; OpResult tallies successes and failure messages.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;
using CleanupKind = App.Ribbon.BrowserSection;

namespace AlraDex.ModelTools.Services;

public class CleanupTarget
{
    public CleanupKind Kind;
    public string Name;
    public string Hint;

    public List<ElementId> Ids = new List<ElementId>();
    public int Count { get { return Ids.Count; } }
    public string Display { get { return Name + "  ·  " + Count; } }
}

public class OpResult
{
    public int Done;
    public List<string> Failures = new List<string>();
}

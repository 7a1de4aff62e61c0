/*
 * Holds one cube's identity fields and its change notes; both computed properties reread Items on
 * each call, so they follow whichever list was assigned last.
 */
using System.Collections.Generic;
using System.Linq;
using App.Relations;
using Strings;

namespace App.Model;

/// <summary>
/// One cube and the change notes found for it.
/// </summary>
public sealed class CubeRecord
{
    public Autodesk.Revit.DB.ElementId CubeId;
    public string Name = string.Empty;
    public string Status = string.Empty;
    public string Key = string.Empty;
    public bool Locked;
    /// <summary>
    /// The evaluator replaces this list with a copy keeping only the first note of each text.
    /// </summary>
    public List<ChangeNote> Items = new List<ChangeNote>();
    public bool Groundless { get { return Items.Any(note => note.Groundless); } }
    public string Text { get { return string.Join(StringTable.GetString24(), Items.Select(note => note.Text)); } }
}

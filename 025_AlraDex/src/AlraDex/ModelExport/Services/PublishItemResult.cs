/*
 * Holds one publish item's outcome: source path, success flag, error and hint, warnings, saved
 * path and opened document.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace AlraDex.ModelExport.Services {
  public class PublishItemResult {
    public string SourcePath;

    public bool Ok;

    public string Error;

    public string Hint;

    public List<string> Warnings = new List<string>();

    public string SavedRvtPath;

    public Document OpenedDoc;
  }
}

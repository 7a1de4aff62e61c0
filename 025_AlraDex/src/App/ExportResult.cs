/*
 * Carries the outcome of exporting one source file: the success flag, error and hint text, saved
 * path, opened document, callbacks and collected warnings.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace App
{
    public class ExportResult
    {
        public string SourcePath;
        public bool Ok;
        public string Error;
        public string Hint;
        public string SavedRvtPath;
        public Document OpenedDoc;
        public Action<string> Log;
        public Func<bool> IsCancelled;
        public List<string> Warnings = new List<string>();
    }
}

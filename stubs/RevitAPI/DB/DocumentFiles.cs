// Stand-in for Revit's API: a plain in-memory model, not Revit.
// Files: SaveAs and the exports write a plain text file (the model's title, then one line per
// element it holds, or per element of the exported view), so that their size and time can be read.
// Host-side set-up: `family.EditDocument` is the document that EditFamily opens.
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class Document
    {
        public ProjectInfo ProjectInformation => _elements.Values.OfType<ProjectInfo>().FirstOrDefault();

        public void SaveAs(string filepath, SaveAsOptions options)
        {
            if (File.Exists(filepath) && (options == null || !options.OverwriteExistingFile))
            {
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The file " + filepath + " already exists.");
            }

            Write(filepath, Elements);
            PathName = filepath;
        }

        public bool Close(bool saveModified)
        {
            Close();
            return true;
        }

        public Document EditFamily(Family loadedFamily)
        {
            if (loadedFamily == null || !loadedFamily.IsEditable)
            {
                throw new Autodesk.Revit.Exceptions.ArgumentException("The family is not editable.");
            }

            return loadedFamily.EditDocument ?? new Document(loadedFamily.Name) { IsFamilyDocument = true };
        }

        public void Export(string folder, string name, NavisworksExportOptions options)
        {
            Write(Path.Combine(folder, name + ".nwc"), InScope(options.ExportScope == NavisworksExportScope.View ? options.ViewId : null));
        }

        public bool Export(string folder, string name, IFCExportOptions options)
        {
            Write(Path.Combine(folder, name + ".ifc"), InScope(options.FilterViewId));
            return true;
        }

        private IEnumerable<Element> InScope(ElementId viewId) =>
            viewId == null || viewId == ElementId.InvalidElementId ? Elements : new FilteredElementCollector(this, viewId).ToElements();

        private void Write(string path, IEnumerable<Element> elements)
        {
            var lines = new List<string> { Title };
            lines.AddRange(elements.Select(e => e.Id.Value + " " + e.GetType().Name + " " + e.Name));
            File.WriteAllLines(path, lines);
        }
    }
}

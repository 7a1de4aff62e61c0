/*
 * Turns CAD ImportInstance elements into CadLinkInfo records, either for every one in a document
 * (Collect) or for a given id list (Of). Both paths send each candidate through CreateInfo, which
 * resolves the instance's CADLinkType, owner view and external file path, and returns null for
 * anything that is not a live import, so callers only ever get valid records. Text fallbacks come
 * from StringTable, and ids become invariant-culture integer strings. OpenContainingFolder then
 * starts an external process on a record's path, and all failures here end silently instead of
 * throwing.
 */
using Autodesk.Revit.DB;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using AlraDex.CadManager.Models;
using Strings;

namespace AlraDex.CadManager.Services
{
    /// <summary>
    /// ImportInstance + CADLinkType queries.
    /// </summary>
    public static partial class CadLinkService
    {
        /// <summary>Every CAD import placed in the document.</summary>
        public static List<CadLinkInfo> Collect(Document document)
        {
            // A null document yields an empty list rather than null, so callers can enumerate the
            // result directly.
            List<CadLinkInfo> result = new List<CadLinkInfo>();
            if (document == null)
            {
                return result;
            }

            // OfClass filters on the Revit side, so the Cast only sees ImportInstance elements and
            // cannot throw.
            foreach (ImportInstance item in new FilteredElementCollector(document).OfClass(typeof(ImportInstance)).Cast<ImportInstance>())
            {
                CadLinkInfo obj = CreateInfo(document, item);
                if (obj != null)
                {
                    result.Add(obj);
                }
            }

            return result;
        }

        /// <summary>Wraps the given instance ids; ids that turn out not to be imports are skipped.</summary>
        public static List<CadLinkInfo> Of(Document document, IEnumerable<ElementId> ids)
        {
            List<CadLinkInfo> result = new List<CadLinkInfo>();
            if (document == null || ids == null)
            {
                return result;
            }

            foreach (ElementId item in ids)
            {
                ImportInstance instance;
                try
                {
                    // A lookup that throws skips just that id. An id whose element is not an
                    // ImportInstance gives null here, and CreateInfo turns that null into a
                    // skipped entry too.
                    instance = document.GetElement(item) as ImportInstance;
                }
                catch
                {
                    continue;
                }

                CadLinkInfo obj = CreateInfo(document, instance);
                if (obj != null)
                {
                    result.Add(obj);
                }
            }

            return result;
        }

        private static CadLinkInfo CreateInfo(Document document, ImportInstance instance)
        {
            // Returns null for a missing or deleted instance; both public collectors drop null
            // results.
            if (instance == null || !instance.IsValidObject)
            {
                return null;
            }

            ElementId typeId = instance.GetTypeId();
            CADLinkType cadlinkType = document.GetElement(typeId) as CADLinkType;
            // If the type does not resolve to a CADLinkType or has a blank name, a fixed
            // StringTable label is used, so Name is never empty.
            string text = (cadlinkType != null && !string.IsNullOrWhiteSpace(cadlinkType.Name)) ? cadlinkType.Name : StringTable.GetString86();
            bool isLinked = instance.IsLinked;
            string text2;
            string item;
            ElementId ownerViewId = instance.OwnerViewId;
            // An instance with no owner view is placed in the model. It gets the fallback label
            // and an empty view-id text, which CadLinkInfo.OwnerViewIdText relies on.
            if (ownerViewId == null || ownerViewId == ElementId.InvalidElementId)
            {
                text2 = StringTable.GetString24();
                item = string.Empty;
            }
            else
            {
                View cur = document.GetElement(ownerViewId) as View;
                // A view that no longer resolves, or has a blank name, also gets the fallback
                // label, but its id text is still filled in.
                text2 = ((cur != null && !string.IsNullOrWhiteSpace(cur.Name)) ? cur.Name : StringTable.GetString24());
                item = FormatId(ownerViewId);
            }

            // Passing a null cadlinkType is fine, because GetExternalPath returns null for it.
            string item2 = GetExternalPath(cadlinkType);
            return new CadLinkInfo(instance.Id, typeId, text, isLinked, text2, item2, FormatId(instance.Id), item);
        }

        /// <summary>The linked file path when the type resolves to an external file.</summary>
        private static string GetExternalPath(Element element)
        {
            if (element == null)
            {
                return null;
            }

            try
            {
                // Only elements that report an external file reference go on to the path lookup;
                // imports that are not linked stop here with null.
                if (!element.IsExternalFileReference())
                {
                    return null;
                }

                ExternalFileReference externalFileReference = element.GetExternalFileReference();
                if (externalFileReference == null)
                {
                    return null;
                }

                ModelPath absolutePath = externalFileReference.GetAbsolutePath();
                if (absolutePath == null)
                {
                    return null;
                }

                // Converts the absolute ModelPath to the plain file-system string the user would
                // see.
                string text = ModelPathUtils.ConvertModelPathToUserVisiblePath(absolutePath);
                // An empty conversion result is normalised to null, so CadLinkInfo.CanOpenFolder
                // is false for it.
                return string.IsNullOrEmpty(text) ? null : text;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>Highlights the file in Explorer, or opens its folder when the file is gone.</summary>
        public static void OpenContainingFolder(string path)
        {
            try
            {
                // A null or empty path does nothing; the surrounding catch also swallows any
                // exception from the process launch.
                if (string.IsNullOrEmpty(path))
                {
                    return;
                }

                // If the file itself exists, the process is started with the file path wrapped
                // between StringTable fragments.
                if (File.Exists(path))
                {
                    Process.Start(StringTable.GetString100(), StringTable.GetString101() + path + StringTable.GetString102());
                    return;
                }

                // If the file is gone, its directory is used instead, but only when that directory
                // still exists; otherwise nothing is started.
                string directoryName = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(directoryName) && Directory.Exists(directoryName))
                {
                    Process.Start(StringTable.GetString100(), StringTable.GetString102() + directoryName + StringTable.GetString102());
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns false instead of throwing when the lookup fails, and false for ids that resolve
        /// to null or to a deleted element.
        /// </summary>
        private static bool IsValidElement(Document document, ElementId id)
        {
            try
            {
                Element element = document.GetElement(id);
                return element != null && element.IsValidObject;
            }
            catch
            {
                return false;
            }
        }

        private static string FormatId(ElementId id)
        {
            if (id == null)
            {
                return string.Empty;
            }

            // Invariant culture keeps the digits free of group separators, so the text can be
            // copied as-is; for example, id 123456 gives "123456". A null id gives an empty
            // string.
            return id.IntegerValue.ToString(CultureInfo.InvariantCulture);
        }
    }
}

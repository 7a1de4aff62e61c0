/*
 * Builds CadLinkItem rows from the import instances and CAD link types in a Revit document, and
 * supports selecting those rows' elements and opening their file locations. CollectLinks scans all
 * instances first and then adds a row for each external-file link type that no collected instance
 * uses. CollectLinksByIds rebuilds only requested rows with the same rules, checking placement per
 * type. Revit API failures are caught locally and become null values, skipped rows or no action,
 * so one bad element does not stop a scan.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace CadLinks;

public static class CadLinkCollector
{
	public static List<CadLinkItem> CollectLinks(Document doc)
	{
		List<CadLinkItem> list = new List<CadLinkItem>();
		if (doc == null)
		{
			return list;
		}
		IEnumerable<ImportInstance> source = new FilteredElementCollector(doc).OfClass(typeof(ImportInstance)).Cast<ImportInstance>();
		// Holds the ElementIdConverter.A result of each collected instance's type id; the type
		// loop checks against it so a placed type never gets a second, unplaced row.
		HashSet<long> hashSet = new HashSet<long>();
		foreach (ImportInstance item in source)
		{
			// Every valid ImportInstance gets a row, linked or imported; one whose type is not a
			// CADLinkType still appears, with the fallback name.
			CadLinkItem linkItem = CreateFromInstance(doc, item);
			if (linkItem != null)
			{
				list.Add(linkItem);
				hashSet.Add(global::B.ElementIdConverter.A(linkItem.TypeId));
			}
		}
		foreach (CADLinkType cADLinkType in new FilteredElementCollector(doc).OfClass(typeof(CADLinkType)).Cast<CADLinkType>())
		{
			// Only types with no placed instance reach here, and CreateFromType further drops
			// those that are not external file references.
			if (!hashSet.Contains(global::B.ElementIdConverter.A(cADLinkType.Id)))
			{
				CadLinkItem linkItem2 = CreateFromType(cADLinkType);
				if (linkItem2 != null)
				{
					list.Add(linkItem2);
				}
			}
		}
		return list;
	}

	public static List<CadLinkItem> CollectLinksByIds(Document doc, IEnumerable<ElementId> ids)
	{
		List<CadLinkItem> list = new List<CadLinkItem>();
		if (doc == null || ids == null)
		{
			return list;
		}
		foreach (ElementId item in ids)
		{
			Element element;
			try
			{
				// An id that makes GetElement throw is skipped rather than failing the whole
				// refresh.
				element = doc.GetElement(item);
			}
			catch
			{
				continue;
			}
			CadLinkItem linkItem;
			if (element is CADLinkType cADLinkType)
			{
				// A type with any placed instance yields no row here, matching CollectLinks, where
				// such a type is shown only through its instance rows.
				linkItem = (HasPlacedInstance(doc, cADLinkType.Id) ? null : CreateFromType(cADLinkType));
			}
			else
			{
				// A null element, or any element that is neither a link type nor an import
				// instance, casts to null and is dropped by CreateFromInstance.
				linkItem = CreateFromInstance(doc, element as ImportInstance);
			}
			if (linkItem != null)
			{
				list.Add(linkItem);
			}
		}
		return list;
	}

	private static CadLinkItem CreateFromInstance(Document doc, ImportInstance instance)
	{
		if (instance == null || !instance.IsValidObject)
		{
			return null;
		}
		ElementId typeId = instance.GetTypeId();
		CADLinkType elementType = doc.GetElement(typeId) as CADLinkType;
		string name = ((elementType != null && !string.IsNullOrWhiteSpace(elementType.Name)) ? elementType.Name : StringTables.StringTable.StringEntry108());
		bool isLinked = instance.IsLinked;
		string ownerViewLabel;
		string ownerViewIdText;
		ElementId ownerViewId = instance.OwnerViewId;
		// With no owner view the label falls back to table entry 29 and the id text stays empty; a
		// missing or unnamed view uses the same label but still shows its id.
		if (ownerViewId == null || ownerViewId == ElementId.InvalidElementId)
		{
			ownerViewLabel = StringTables.StringTable.StringEntry29();
			ownerViewIdText = string.Empty;
		}
		else
		{
			View view = doc.GetElement(ownerViewId) as View;
			ownerViewLabel = ((view != null && !string.IsNullOrWhiteSpace(view.Name)) ? view.Name : StringTables.StringTable.StringEntry29());
			ownerViewIdText = FormatId(ownerViewId);
		}
		string externalPath = GetExternalPath(elementType);
		// Status text is looked up only for linked instances, so imported instances pass null,
		// which CadLinkItem stores as an empty string.
		return new CadLinkItem(instance.Id, typeId, name, isLinked, ownerViewLabel, externalPath, FormatId(instance.Id), ownerViewIdText, isLinked ? GetStatusText(elementType) : null);
	}

	private static CadLinkItem CreateFromType(CADLinkType linkType)
	{
		if (linkType == null || !linkType.IsValidObject)
		{
			return null;
		}
		bool flag;
		try
		{
			// A throw from IsExternalFileReference counts as not external, so the type is skipped
			// instead of aborting the scan.
			flag = linkType.IsExternalFileReference();
		}
		catch
		{
			flag = false;
		}
		if (!flag) { return null; }
		string name = ((!string.IsNullOrWhiteSpace(linkType.Name)) ? linkType.Name : StringTables.StringTable.StringEntry108());
		// Unplaced rows use InvalidElementId as the instance id, which makes CadLinkItem.IsPlaced
		// false and RowId fall back to the type id; IsLinked is forced true so the row can be
		// reloaded.
		return new CadLinkItem(ElementId.InvalidElementId, linkType.Id, name, true, StringTables.StringTable.StringEntry109(), GetExternalPath(linkType), FormatId(linkType.Id), string.Empty, GetStatusText(linkType));
	}

	private static bool HasPlacedInstance(Document doc, ElementId typeId)
	{
		try
		{
			// Scans every ImportInstance in the document on each call, so this cost repeats for
			// each type id passed to CollectLinksByIds; on any exception it returns false, which
			// lets the type row appear.
			return new FilteredElementCollector(doc).OfClass(typeof(ImportInstance)).Any((Element ii) => ii.GetTypeId() == typeId);
		}
		catch
		{
			return false;
		}
	}

	private static string GetStatusText(CADLinkType linkType)
	{
		if (linkType == null)
		{
			return null;
		}
		try
		{
			if (!linkType.IsExternalFileReference())
			{
				return null;
			}
			ExternalFileReference externalFileReference = linkType.GetExternalFileReference();
			// The enum member name of GetLinkedFileStatus is passed as a string, and names
			// GetStatusLabel does not know become an empty label.
			return (externalFileReference == null) ? null : LinkMessages.GetStatusLabel(externalFileReference.GetLinkedFileStatus().ToString());
		}
		catch
		{
			return null;
		}
	}

	private static string GetExternalPath(Element element)
	{
		if (element == null)
		{
			return null;
		}
		try
		{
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
			// An empty user-visible path is returned as null, so CadLinkItem.CanOpenFolder is
			// false for it.
			string text = ModelPathUtils.ConvertModelPathToUserVisiblePath(absolutePath);
			return string.IsNullOrEmpty(text) ? null : text;
		}
		catch
		{
			return null;
		}
	}

	public static int SelectElements(UIDocument uidoc, IEnumerable<ElementId> ids)
	{
		if (uidoc == null || uidoc.Document == null || ids == null)
		{
			return 0;
		}
		// Null, invalid and no-longer-existing ids are filtered out; the filtered list replaces
		// the current selection even when it is empty, and its count is returned.
		List<ElementId> list = ids.Where((ElementId id) => id != null && id != ElementId.InvalidElementId && ElementExists(uidoc.Document, id)).ToList();
		uidoc.Selection.SetElementIds(list);
		return list.Count;
	}

	public static void OpenPathInExplorer(string path)
	{
		try
		{
			if (string.IsNullOrEmpty(path))
			{
				return;
			}
			// For an existing file, the process named by table entry 123 is started with the path
			// wrapped by entries 124 and 125; otherwise the path's directory is used if it exists,
			// wrapped by entry 125 on both sides, and nothing happens when neither exists.
			if (File.Exists(path))
			{
				Process.Start(StringTables.StringTable.StringEntry123(), StringTables.StringTable.StringEntry124() + path + StringTables.StringTable.StringEntry125());
				return;
			}
			string directoryName = Path.GetDirectoryName(path);
			if (!string.IsNullOrEmpty(directoryName) && Directory.Exists(directoryName))
			{
				Process.Start(StringTables.StringTable.StringEntry123(), StringTables.StringTable.StringEntry125() + directoryName + StringTables.StringTable.StringEntry125());
			}
		}
		catch
		{
		}
	}

	private static bool ElementExists(Document doc, ElementId id)
	{
		try
		{
			Element element = doc.GetElement(id);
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
		// Formats with the invariant culture so id text does not vary with the user's number
		// settings.
		return id.IntegerValue.ToString(CultureInfo.InvariantCulture);
	}
}

/*
 * Holds one read-only row describing a CAD import instance, or a link type with no placed
 * instance, along with its display texts and the UI abilities derived from them.
 */
using Autodesk.Revit.DB;

namespace CadLinks;

public class CadLinkItem
{
	public ElementId InstanceId { get; }

	public ElementId TypeId { get; }

	public string Name { get; }

	public bool IsLinked { get; }

	public string OwnerViewLabel { get; }

	public string ExternalPath { get; }

	public string InstanceIdText { get; }

	public string OwnerViewIdText { get; }

	public string StatusText { get; }

	public bool IsPlaced
	{
		get
		{
			if (InstanceId != null)
			{
				return InstanceId != ElementId.InvalidElementId;
			}
			return false;
		}
	}

	/// <summary>
	/// Example: an unplaced type row has InvalidElementId as its instance, so IsPlaced is false and
	/// RowId yields the type id instead.
	/// </summary>
	public ElementId RowId => IsPlaced ? InstanceId : TypeId;

	public bool CanReload => IsLinked;

	public bool CanOpenFolder => !string.IsNullOrEmpty(ExternalPath);

	public CadLinkItem(ElementId instanceId, ElementId typeId, string name, bool isLinked, string ownerViewLabel, string externalPath, string instanceIdText, string ownerViewIdText, string statusText = null)
	{
		// Null status becomes an empty string so bound text never shows null.
		StatusText = statusText ?? string.Empty;
		InstanceId = instanceId;
		TypeId = typeId;
		Name = name;
		IsLinked = isLinked;
		OwnerViewLabel = ownerViewLabel;
		ExternalPath = externalPath;
		InstanceIdText = instanceIdText;
		OwnerViewIdText = ownerViewIdText;
	}
}

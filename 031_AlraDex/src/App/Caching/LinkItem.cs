/*
 * Holds an immutable snapshot of one Revit link type: its status, worksets, path, placement count
 * and instance ids, plus flags for which actions apply. Every property is set once in the
 * constructor. WithFile gives a copy that differs only in its LinkFile value. SameAs compares all
 * stored values except TypeIdText, including the instance ids in order.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace AlraDex.LinkManager.Models
{
	
	public class RvtLinkInfo
	{
		public ElementId TypeId { get; }

		public ElementId FirstInstanceId { get; }

		public string Name { get; }

		public LinkedFileStatus Status { get; }

		public string StatusLabel { get; }

		public LinkFile File { get; }

		/// <summary>
		/// Worked out on each read from File and StatusLabel, so a WithFile copy shows the new
		/// label without storing it.
		/// </summary>
		public string ShownLabel => LinkFiles.Label(File, StatusLabel);

		public string TypeWorksetName { get; }

		public string InstanceWorksetName { get; }

		public string Path { get; }

		public bool IsLocalFile { get; }

		public int PlacementCount { get; }

		public string TypeIdText { get; }

		public IReadOnlyList<ElementId> InstanceIds { get; }

		public bool Attached { get; }

		public RvtLinkInfo(ElementId typeId, ElementId firstInstanceId, string name, LinkedFileStatus status, string statusLabel, string typeWorksetName, string instanceWorksetName, string path, bool isLocalFile, int placementCount, string typeIdText, IReadOnlyList<ElementId> instanceIds = null, LinkFile file = LinkFile.NotChecked, bool attached = false)
		{
			Attached = attached;
			TypeId = typeId;
			FirstInstanceId = firstInstanceId;
			Name = name;
			Status = status;
			StatusLabel = statusLabel;
			TypeWorksetName = typeWorksetName;
			InstanceWorksetName = instanceWorksetName;
			Path = path;
			IsLocalFile = isLocalFile;
			PlacementCount = placementCount;
			TypeIdText = typeIdText;
			// A null list becomes an empty list, so InstanceIds is never null and SameAs
			// can read Count on both sides without a check.
			InstanceIds = instanceIds ?? new List<ElementId>();
			File = file;
		}

		/// <summary>
		/// Both Unloaded and NotFound count as unloaded, so a link whose file is missing reads as
		/// unloaded too.
		/// </summary>
		public bool Unloaded
		{
			get
			{
				if (Status != LinkedFileStatus.Unloaded)
				{
					return Status == LinkedFileStatus.NotFound;
				}
				return true;
			}
		}

		/// <summary>
		/// Returns this object when file already matches; otherwise a new object carrying all other
		/// values, sharing the same InstanceIds list rather than copying it.
		/// </summary>
		public RvtLinkInfo WithFile(LinkFile file)
		{
			if (file == File)
			{
				return this;
			}
			return new RvtLinkInfo(TypeId, FirstInstanceId, Name, Status, StatusLabel, TypeWorksetName, InstanceWorksetName, Path, IsLocalFile, PlacementCount, TypeIdText, InstanceIds, file, Attached);
		}

		public bool SameAs(RvtLinkInfo other)
		{
			if (other == null)
			{
				return false;
			}
			// ElementId's != compares id values, so ids for the same element read separately still
			// match.
			if (TypeId != other.TypeId || FirstInstanceId != other.FirstInstanceId)
			{
				return false;
			}
			if (Status != other.Status || File != other.File || Attached != other.Attached)
			{
				return false;
			}
			if (IsLocalFile != other.IsLocalFile || PlacementCount != other.PlacementCount)
			{
				return false;
			}
			// String != compares content, and two nulls match each other.
			if (Name != other.Name || StatusLabel != other.StatusLabel || Path != other.Path)
			{
				return false;
			}
			if (TypeWorksetName != other.TypeWorksetName || InstanceWorksetName != other.InstanceWorksetName)
			{
				return false;
			}
			// A count mismatch ends the check at once; equal counts are then compared pair by
			// pair, so the same ids in another order count as different.
			if (InstanceIds.Count != other.InstanceIds.Count)
			{
				return false;
			}
			for (int num = 0; num < InstanceIds.Count; num++)
			{
				if (InstanceIds[num] != other.InstanceIds[num])
				{
					return false;
				}
			}
			return true;
		}

		public bool CanUnload => Status == LinkedFileStatus.Loaded;

		/// <summary>
		/// Reload is offered for every link whatever its status.
		/// </summary>
		public bool CanReload => true;

		/// <summary>
		/// Repath and opening the folder depend only on IsLocalFile, not on Status.
		/// </summary>
		public bool CanRepath => IsLocalFile;

		public bool CanOpenFolder => IsLocalFile;

		public bool CanLocate
		{
			get
			{
				// Needs at least one placement and a real first id: PlacementCount 2 with a null
				// id or InvalidElementId still gives false.
				if (PlacementCount > 0 && FirstInstanceId != null)
				{
					return FirstInstanceId != ElementId.InvalidElementId;
				}
				return false;
			}
        }
	}
}

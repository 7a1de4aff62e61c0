// Stand-in for Revit's API: a plain in-memory model, not Revit.
// Registered updaters are only kept in a list: the stand-in does not run them on its own; a test
// builds the UpdaterData and calls Execute, as Revit would after a change.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class AddInId
    {
        public AddInId(Guid guid) { }
    }

    public class UpdaterId
    {
        public UpdaterId(AddInId addInId, Guid guid) { Guid = guid; }

        public Guid Guid { get; }

        public override bool Equals(object obj) => obj is UpdaterId other && other.Guid == Guid;

        public override int GetHashCode() => Guid.GetHashCode();
    }

    public enum ChangePriority
    {
        RoomsSpacesZones
    }

    /// <summary>A kind of change that triggers an updater.</summary>
    public class ChangeType
    {
        internal ChangeType(string name) { Name = name; }

        internal string Name { get; }
    }

    public interface IUpdater
    {
        void Execute(UpdaterData data);
        string GetAdditionalInformation();
        ChangePriority GetChangePriority();
        UpdaterId GetUpdaterId();
        string GetUpdaterName();
    }

    /// <summary>What changed in one transaction: the host set-up fills it.</summary>
    public class UpdaterData
    {
        private readonly Document _document;

        public UpdaterData(Document document, ICollection<ElementId> added, ICollection<ElementId> modified, ICollection<ElementId> deleted)
        {
            _document = document;
            Added = added ?? new List<ElementId>();
            Modified = modified ?? new List<ElementId>();
            Deleted = deleted ?? new List<ElementId>();
        }

        private ICollection<ElementId> Added { get; }
        private ICollection<ElementId> Modified { get; }
        private ICollection<ElementId> Deleted { get; }

        public Document GetDocument() => _document;

        public ICollection<ElementId> GetAddedElementIds() => Added;

        public ICollection<ElementId> GetModifiedElementIds() => Modified;

        public ICollection<ElementId> GetDeletedElementIds() => Deleted;
    }

    /// <summary>The registered updaters and their triggers.</summary>
    public static class UpdaterRegistry
    {
        private static readonly Dictionary<UpdaterId, IUpdater> Updaters = new Dictionary<UpdaterId, IUpdater>();
        private static readonly List<(UpdaterId Id, ElementFilter Filter, ChangeType Change)> Triggers = new List<(UpdaterId, ElementFilter, ChangeType)>();

        public static bool IsUpdaterRegistered(UpdaterId id) => Updaters.ContainsKey(id);

        public static void RegisterUpdater(IUpdater updater, bool isOptional) => Updaters[updater.GetUpdaterId()] = updater;

        public static void UnregisterUpdater(UpdaterId id)
        {
            Updaters.Remove(id);
            Triggers.RemoveAll(t => t.Id.Equals(id));
        }

        public static void AddTrigger(UpdaterId id, ElementFilter filter, ChangeType change) => Triggers.Add((id, filter, change));

        public static void SetExecutionOrder(UpdaterId first, UpdaterId second)
        {
        }

        /// <summary>Host-side: the triggers of a registered updater.</summary>
        public static int TriggerCount(UpdaterId id) => Triggers.Count(t => t.Id.Equals(id));
    }
}

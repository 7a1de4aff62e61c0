using System.Collections.Generic;

using Autodesk.Revit.DB;

namespace AlraDex.Core.Watch
{
    public interface IHeldElements {
        int Count { get; }
        IEnumerable<Autodesk.Revit.DB.ElementId> Ids { get; }
        /// <summary>
        /// Maps a ModelChange change against the current selection and returns HeldChange.
        /// </summary>
        HeldChange Sync(ModelChange change);
    }

    public sealed partial class HeldElements<T>
    {
        /// <summary>
        /// Reads an element back from the document by its number; null when the number gives no
        /// id, the element is gone or is not a <typeparamref name="T"/>.
        /// </summary>
        private static T Fetch(Document document, long number)
        {
            ElementId id = ModelChange.Id(number);
            if (document == null || id == null)
                return null;
            try { return document.GetElement(id) as T; }
            catch { return null; }
        }
    }
}

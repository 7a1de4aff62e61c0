// Stand-in for Revit's API: a plain in-memory model, not Revit.
// Host-side set-up: `WorksharingUtils.TakeAsOtherUser(doc, id, user)` marks an element of a workshared
// model as taken by another user; every other element is free.
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Autodesk.Revit.DB
{
    public enum CheckoutStatus
    {
        OwnedByOtherUser,
        NotOwned,
    }

    public static partial class WorksharingUtils
    {
        private static readonly ConditionalWeakTable<Document, Dictionary<ElementId, string>> Taken =
            new ConditionalWeakTable<Document, Dictionary<ElementId, string>>();

        /// <summary>Host-side set-up: another user holds the element.</summary>
        public static void TakeAsOtherUser(Document document, ElementId id, string user) => Taken.GetOrCreateValue(document)[id] = user;

        public static CheckoutStatus GetCheckoutStatus(Document document, ElementId id, out string owner)
        {
            owner = Taken.TryGetValue(document, out Dictionary<ElementId, string> taken) && taken.TryGetValue(id, out string user) ? user : string.Empty;
            return owner.Length == 0 ? CheckoutStatus.NotOwned : CheckoutStatus.OwnedByOtherUser;
        }
    }
}

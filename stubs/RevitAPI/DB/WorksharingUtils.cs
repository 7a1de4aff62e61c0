// Stand-in for Revit's API: a plain in-memory model, not Revit.
// Host-side set-up: `WorksharingUtils.SetOwner(doc, id, user)` has another user borrow the element.
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Autodesk.Revit.DB
{
    public enum CheckoutStatus
    {
        OwnedByCurrentUser,
        OwnedByOtherUser,
        NotOwned,
    }

    public static class WorksharingUtils
    {
        private static readonly ConditionalWeakTable<Document, Dictionary<ElementId, string>> Owners = new ConditionalWeakTable<Document, Dictionary<ElementId, string>>();

        public static void SetOwner(Document document, ElementId id, string user) => Owners.GetOrCreateValue(document)[id] = user;

        public static CheckoutStatus GetCheckoutStatus(Document document, ElementId elementId, out string owner)
        {
            owner = Owners.TryGetValue(document, out Dictionary<ElementId, string> owners) && owners.TryGetValue(elementId, out string user) ? user : string.Empty;
            return owner.Length > 0 ? CheckoutStatus.OwnedByOtherUser : CheckoutStatus.NotOwned;
        }
    }
}

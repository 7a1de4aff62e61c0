// Stand-in for Revit's API: a plain in-memory model, not Revit.
// Host-side set-up: `WorksharingUtils.CheckOut(element, user)` records who has the element checked out;
// the status compares that user with the application's Username.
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
        private static readonly ConditionalWeakTable<Element, string> Owners = new ConditionalWeakTable<Element, string>();

        /// <summary>Host-side set-up: the user who has the element checked out.</summary>
        public static void CheckOut(Element element, string user) => Owners.AddOrUpdate(element, user);

        public static CheckoutStatus GetCheckoutStatus(Document document, ElementId elementId, out string owner)
        {
            Element element = document.GetElement(elementId);
            owner = element != null && Owners.TryGetValue(element, out string user) ? user : string.Empty;
            if (owner.Length == 0)
            {
                return CheckoutStatus.NotOwned;
            }

            return owner == document.Application?.Username ? CheckoutStatus.OwnedByCurrentUser : CheckoutStatus.OwnedByOtherUser;
        }
    }
}

using Autodesk.Revit.DB;

namespace BusyChecks
{
    /// <summary>Tells whether an element of a workshared model is taken by another user.</summary>
    public class BusyChecker
    {
        private readonly Document _doc;

        public BusyChecker(Document doc)
        {
            _doc = doc;
        }

        /// <summary>The user who holds the element, or null when it is free to edit.</summary>
        public string GetBusyReason(Element element)
        {
            return element == null ? null : GetBusyReason(element.Id);
        }

        public string GetBusyReason(ElementId id)
        {
            // Outside worksharing nothing is ever held by another user.
            if (_doc == null || id == null || !_doc.IsWorkshared)
            {
                return null;
            }

            string owner;
            return WorksharingUtils.GetCheckoutStatus(_doc, id, out owner) == CheckoutStatus.OwnedByOtherUser ? owner : null;
        }

        public bool IsAvailable(ElementId id)
        {
            return GetBusyReason(id) == null;
        }
    }
}

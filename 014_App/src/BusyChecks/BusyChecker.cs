using Autodesk.Revit.DB;

namespace BusyChecks
{
    /// <summary>
    /// Whether another user holds an element of a workshared model, so that this user cannot edit it
    /// (the level split skips such elements; 011's material scan names the holder).
    /// </summary>
    public class BusyChecker
    {
        private readonly Document _document;

        public BusyChecker(Document document)
        {
            _document = document;
        }

        /// <summary>
        /// The user who holds the element, or null when it can be edited here: the model is not
        /// workshared, nobody holds it, or this user does. A status that cannot be read is no hold.
        /// </summary>
        public string GetBusyReason(ElementId id)
        {
            if (_document == null || id == null || !_document.IsWorkshared)
            {
                return null;
            }

            try
            {
                string owner;
                return WorksharingUtils.GetCheckoutStatus(_document, id, out owner) == CheckoutStatus.OwnedByOtherUser
                    ? owner ?? string.Empty
                    : null;
            }
            catch
            {
                return null;
            }
        }

        public bool IsAvailable(ElementId id)
        {
            return GetBusyReason(id) == null;
        }
    }
}

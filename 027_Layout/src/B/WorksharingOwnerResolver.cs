using Autodesk.Revit.DB;

namespace B;

/// <summary>Who else holds an element of a workshared model.</summary>
public sealed class WorksharingOwnerResolver
{
  /// <summary>The user who has the element borrowed, or null when it is free or held by this user.</summary>
  public string GetOtherOwner(Element element)
  {
    try
    {
      return WorksharingUtils.GetCheckoutStatus(element.Document, element.Id, out string owner) == CheckoutStatus.OwnedByOtherUser
        ? owner ?? string.Empty
        : null;
    }
    catch
    {
      // An element whose status cannot be read is not reported as held.
      return null;
    }
  }
}

using Autodesk.Revit.DB;

namespace AlraDex.ViewRange.Services
{
    /// <summary>Which views the range tool takes.</summary>
    public static class FilteredViewDetector
    {
        /// <summary>
        /// A plan whose range can be edited: a printable plan view (not a template) of a document
        /// that may be changed.
        /// </summary>
        public static bool IsPlanPrintEdit(Document doc, View view)
            => doc != null && !doc.IsReadOnly && view is ViewPlan plan && !plan.IsTemplate && plan.CanBePrinted;
    }
}

using System;

namespace Export.Core
{
    /// <summary>Messages of the built-in PDF export.</summary>
    public static class PdfExportMessages
    {
        public const string Missing = "Свой вывод PDF есть в Revit 2022.1 и новее. Обновите Revit или выберите метод «Через принтер (Adobe PDF)».";

        /// <summary>The exception, or one of its inner ones, reports a missing API member or type.</summary>
        public static bool IsMissingApiException(Exception exception)
        {
            // The whole inner chain is checked, so a wrapper around a MissingMethodException,
            // which is a MissingMemberException, still counts.
            for (var e = exception; e != null; e = e.InnerException)
            {
                if (e is MissingMemberException || e is TypeLoadException)
                    return true;
            }
            return false;
        }
    }
}

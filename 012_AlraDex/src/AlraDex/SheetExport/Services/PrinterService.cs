/*
 * Reads the names of printers installed in Windows and picks a default PDF printer from them.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Printing;
using System.Linq;

namespace AlraDex.SheetExport.Services
{
    /// <summary>Список установленных принтеров Windows и выбор PDF-драйвера по умолчанию.</summary>
    public static class PrinterService
    {
        public static List<string> GetInstalledPrinters()
        {
            try
            {
                // Any failure while reading the list gives an empty list instead of an exception.
                return System.Drawing.Printing.PrinterSettings.InstalledPrinters.Cast<string>().ToList();
            }
            catch { return new List<string>(); }
        }

        public static bool Exists(string name)
        {
            // Names are compared ignoring case; a null or empty name returns false without reading
            // the printer list.
            return !string.IsNullOrEmpty(name) && GetInstalledPrinters().Any(p => string.Equals(p, name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Авто-выбор PDF-драйвера: сначала Adobe PDF, дальше любой с «PDF» в имени, иначе первый принтер.</summary>
        public static string GuessDefaultPdfPrinter()
        {
            List<string> printers = GetInstalledPrinters();
            string pick = printers.FirstOrDefault(p => p.IndexOf("Adobe", StringComparison.OrdinalIgnoreCase) >= 0);
            // Falls back to the first installed printer, and returns null when no printers are
            // installed.
            if (pick == null) pick = printers.FirstOrDefault(p => p.IndexOf("PDF", StringComparison.OrdinalIgnoreCase) >= 0) ?? printers.FirstOrDefault();
            return pick;
        }
    }
}

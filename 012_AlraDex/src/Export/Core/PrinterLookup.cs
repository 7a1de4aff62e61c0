/*
 * Lists installed Windows printers and picks one by name. Every lookup goes through
 * GetInstalledPrinters, which returns an empty list instead of throwing when printers can't be
 * enumerated.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Printing;
using System.Linq;
using StringResources;

namespace Export.Core
{
    public static class PrinterLookup
    {
        public static List<string> GetInstalledPrinters()
        {
            try { return PrinterSettings.InstalledPrinters.Cast<string>().ToList(); }
            catch { return new List<string>(); }
        }

        public static bool HasPrinter(string name)
        {
            // Exact match ignoring case; a null or empty name returns false without listing
            // printers.
            return !string.IsNullOrEmpty(name) && GetInstalledPrinters().Any(printer => string.Equals(printer, name, StringComparison.OrdinalIgnoreCase));
        }

        public static string FindDefaultPrinter()
        {
            var printers = GetInstalledPrinters();
            // Order of preference: the first printer whose name contains the first pooled string,
            // then one containing the PDF exporters' FormatName string, then the first installed
            // printer, or null when none is installed.
            return printers.FirstOrDefault(printer => printer.IndexOf(StringPool.GetString434(), StringComparison.OrdinalIgnoreCase) >= 0)
                ?? printers.FirstOrDefault(printer => printer.IndexOf(StringPool.GetString156(), StringComparison.OrdinalIgnoreCase) >= 0)
                ?? printers.FirstOrDefault();
        }
    }
}

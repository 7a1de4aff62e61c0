using System;
using System.Diagnostics;
using Microsoft.Win32;

namespace AlraDex.SheetExport.Services
{
    /// <summary>
    /// Adobe PDF provides a per-print "Job Control" mechanism: a value under
    ///   HKCU\Software\Adobe\Acrobat Distiller\PrinterJobControl
    /// whose NAME is the host application's executable path and whose VALUE is the
    /// output PDF path. When Distiller spools a job for a print by that application,
    /// it reads the value and uses it as the destination file instead of raising the
    /// "Rename PDF File As" dialog that otherwise appears for every printed sheet.
    /// </summary>
    public static class AdobePdfJobControl
    {
        private const string KeyPath = @"Software\Adobe\Acrobat Distiller\PrinterJobControl";

        /// <summary>Full path of the currently running host executable, or null.</summary>
        public static string HostExePath
        {
            get
            {
                // MainModule can throw for access or bitness reasons; null then turns both
                // SetNextOutput and Clear into no-ops.
                try { return Process.GetCurrentProcess().MainModule.FileName; }
                catch { return null; }
            }
        }

        /// <summary>Tell Distiller where to put the PDF it is about to spool for this host.</summary>
        public static void SetNextOutput(string outputPdfPath)
        {
            string exe = HostExePath;
            if (string.IsNullOrEmpty(exe)) return;
            // CreateSubKey opens the key or makes it if absent; the value is keyed by exe path so
            // only prints by this host are redirected.
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(KeyPath))
            {
                if (k != null)
                    k.SetValue(exe, outputPdfPath, RegistryValueKind.String);
            }
        }

        /// <summary>Remove the value again so no later print is affected.</summary>
        public static void Clear()
        {
            string exe = HostExePath;
            if (string.IsNullOrEmpty(exe)) return;
            try
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(KeyPath, true))
                {
                    // Checking first avoids touching the key when nothing was set.
                    if (k != null && k.GetValue(exe) != null)
                        k.DeleteValue(exe, false);
                }
            }
            catch
            {
                // Best effort only: never let cleanup break an export.
            }
        }
    }
}

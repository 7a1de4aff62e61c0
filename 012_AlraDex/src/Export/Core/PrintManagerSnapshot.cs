/*
 * Records the current state of a Revit PrintManager: printer, range, print-to-file flag and file
 * name, combined-file flag, print setting and sheet set. Each property is read in its own try
 * block, so a getter that throws leaves only that field unset and the rest are still captured.
 */
using System;
using Autodesk.Revit.DB;
using StringResources;

namespace Export.Core
{
    internal sealed class PrintManagerSnapshot
    {
        string _printer;
        Nullable<PrintRange> _range;
        Nullable<bool> _toFile;
        string _fileName;
        Nullable<bool> _combined;
        /// <summary>
        /// These flags tell apart a read that succeeded but gave null from a read that threw, since
        /// _setting and _sheetSet can legitimately be null.
        /// </summary>
        bool _settingKnown;
        ElementId _setting;
        bool _sheetSetKnown;
        ElementId _sheetSet;

        /// <summary>
        /// Instances come only from Capture.
        /// </summary>
        private PrintManagerSnapshot()
        {
        }

        static public PrintManagerSnapshot Capture (PrintManager printManager)
        {
            PrintManagerSnapshot snapshot = new PrintManagerSnapshot();
            try { snapshot._printer = printManager.PrinterName; } catch { }
            try { snapshot._range = printManager.PrintRange; } catch { }
            try { snapshot._toFile = printManager.PrintToFile; } catch { }
            try { snapshot._fileName = printManager.PrintToFileName; } catch { }
            try { snapshot._combined = printManager.CombinedFile; } catch { }
            try {
                PrintSetting setting = printManager.PrintSetup.CurrentPrintSetting as PrintSetting;
                // Null is stored when the current setting is not a PrintSetting, and also when its
                // name matches the pooled name that PrintSettingCleaner deletes by.
                snapshot._setting = setting != null && setting.Name != StringPool.GetString356() ? setting.Id : null;
                snapshot._settingKnown = true;
            } catch { }
            try {
                ViewSheetSet sheetSet = printManager.ViewSheetSetting.CurrentViewSheetSet as ViewSheetSet;
                // As with the print setting, a current sheet set that is not a ViewSheetSet is
                // stored as null.
                snapshot._sheetSet = sheetSet == null ? null : sheetSet.Id;
                snapshot._sheetSetKnown = true;
            } catch { }
            return snapshot;
        }
    }
}

/*
 * Recreates the updater's Start menu shortcut, but only when the running file is the copy in the
 * updater's settings folder and the shortcut is missing. The shortcut is built through the Windows
 * Script Host COM object by late binding, and any failure is only logged as a warning.
 */
using System;
using System.IO;
using System.Reflection;

namespace AlraDex.Updater
{
    // Ярлыки апдейтера в автозагрузке и в меню «Пуск».
    internal static class Shortcuts
    {
        internal const string StartupName = "AlraDex Updater.lnk";
        internal const string StartMenuName = "AlraDex Автообновление.lnk";

        // Восстанавливает ярлык в меню «Пуск», если апдейтер запущен из своей папки, а ярлыка нет.
        public static void EnsureStartMenu()
        {
            try
            {
                var exe = SelfUpdater.CurrentExe;
                // The comparison ignores case, as Windows paths do. A null CurrentExe or a copy
                // run from anywhere else returns here without creating anything.
                if (!string.Equals(exe, Path.Combine(UpdaterConfig.Dir, "AlraDex.Updater.exe"),
                    StringComparison.OrdinalIgnoreCase))
                    return;
                var path = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.Programs), StartMenuName);
                // An existing shortcut is left untouched even if it points elsewhere, so this only
                // creates and never repairs.
                if (File.Exists(path)) return;
                var shellType = Type.GetTypeFromProgID("WScript.Shell");
                if (shellType == null) return; // WSH недоступен
                // Через позднее связывание, без ссылки на сборку WSH.
                var shell = Activator.CreateInstance(shellType);
                var sc = shellType.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod,
                    null, shell, new object[] { path });
                // The shortcut object's type is known only at run time, so its properties are set
                // through InvokeMember on that type.
                var t = sc.GetType();
                t.InvokeMember("TargetPath", BindingFlags.SetProperty, null, sc, new object[] { exe });
                t.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, sc,
                    new object[] { UpdaterConfig.Dir });
                t.InvokeMember("WindowStyle", BindingFlags.SetProperty, null, sc, new object[] { 7 });
                t.InvokeMember("Description", BindingFlags.SetProperty, null, sc,
                    new object[] { "Автообновление плагина AlraDex (значок в трее; устанавливает, когда Revit закрыт)" });
                // Nothing reaches disk before Save; an exception in any earlier step leaves no
                // shortcut and ends up in the warning below.
                t.InvokeMember("Save", BindingFlags.InvokeMethod, null, sc, null);
                Log.Info("ярлык меню «Пуск» восстановлен: " + path);
            }
            catch (Exception ex)
            {
                Log.Warn("ярлык меню «Пуск»: " + ex.Message);
            }
        }
    }
}

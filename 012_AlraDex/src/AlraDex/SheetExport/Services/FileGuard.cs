using System;
using System.IO;

namespace AlraDex.SheetExport.Services
{
    /// <summary>Проверки записываемых файлов.</summary>
    public static class FileGuard
    {
        /// <summary>True, если файл есть и занят другой программой (открыт в Acrobat и т. п.).</summary>
        public static bool IsLocked(string path)
        {
            // Opening with exclusive sharing fails while any other process holds the file, so a
            // failed open is read as "locked".
            try
            {
                // A missing file cannot be locked, so export may go ahead and create it.
                if (string.IsNullOrEmpty(path) || !File.Exists(path)) return false;
                using (var fs = File.Open(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { }
                return false;
            }
            catch (IOException) { return true; }
            catch (UnauthorizedAccessException) { return true; }
            catch { return false; }
        }

        public static string LockedMessage(string path) =>
            "Файл занят (открыт в другой программе): " + Path.GetFileName(path) +
            ". Закройте его и повторите экспорт.";

        /// <summary>
        /// Время изменения файла до экспорта (DateTime.MinValue, если файла нет). В паре с <see cref="WrittenSince"/>
        /// не даёт принять за результат старый файл с тем же именем.
        /// </summary>
        public static DateTime Stamp(string path) =>
            File.Exists(path) ? File.GetLastWriteTimeUtc(path) : DateTime.MinValue;

        /// <summary>Файл есть и записан после <paramref name="stamp"/> — считаем экспорт успешным.</summary>
        public static bool WrittenSince(string path, DateTime stamp)
        {
            // The comparison is strict, so a file whose write time did not move past the stamp
            // counts as not written.
            return File.Exists(path) && File.GetLastWriteTimeUtc(path) > stamp;
        }
    }
}

using System;
using System.IO;

namespace AlraDex.Core.Xlsx
{
    /// <summary>
    /// Writes a file in one step: the content goes to a temporary file beside the target, which
    /// then replaces the target, so a failed write never leaves a half-written workbook behind.
    /// </summary>
    public static class XlsxLongPath
    {
        public static void ReplaceFileAtomically(string path, Action<Stream> write)
        {
            string full = Path.GetFullPath(path);
            string temp = full + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    write(stream);
                File.Move(temp, full, true);
            }
            finally
            {
                if (File.Exists(temp)) File.Delete(temp);
            }
        }
    }
}

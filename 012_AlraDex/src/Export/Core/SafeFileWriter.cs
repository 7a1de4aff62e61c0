/*
 * Writes a file by streaming into a uniquely named temp file beside the target, flushing it to
 * disk, then swapping it into place, so a failed write leaves the previous file unchanged.
 */
using System;
using System.IO;
using StringResources;

namespace Export.Core
{
    public static class SafeFileWriter
    {
        public static void WriteAtomically(string path, Action<Stream> write)
        {
            if (string.IsNullOrEmpty(path)) throw new ArgumentException(StringPool.GetString378());
            // Missing parent directories are created; a bare relative name resolves against the
            // current directory.
            string fullPath = Path.GetFullPath(path);
            string directory = Path.GetDirectoryName(fullPath);
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
            // The temp name is the target path plus pooled pieces around 8 characters of a new
            // GUID, so it sits in the target's directory and concurrent writers don't collide.
            string tempPath = fullPath + StringPool.GetString206() + Guid.NewGuid().ToString(StringPool.GetString379()).Substring(0, 8) + StringPool.GetString380();
            try
            {
                // CreateNew makes the open fail if the temp path already exists, instead of
                // overwriting it.
                using (FileStream stream = new FileStream(tempPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    write(stream);
                    stream.Flush(true);
                }
                // File.Replace with no backup swaps out the existing target; Move is used when
                // there is nothing to replace.
                if (File.Exists(fullPath)) File.Replace(tempPath, fullPath, null, true);
                else File.Move(tempPath, fullPath);
            }
            finally
            {
                // Deletes the temp file only if the swap didn't consume it; cleanup errors are
                // swallowed so they can't hide the original exception.
                try { if (File.Exists(tempPath)) File.Delete(tempPath); } catch { }
            }
        }
    }
}

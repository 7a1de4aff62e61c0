/*
 * Writes a file by having the callback fill a uniquely named temporary file beside the target,
 * then moving or replacing that file into place. Any failure returns false instead of throwing,
 * and the temporary file is deleted afterwards. It also opens files for reading while other
 * handles may still read, write or delete them.
 */
using System;
using System.IO;
using App.Strings;

namespace App
{
    public static class FileIO
    {
        public static bool TryWriteFileAtomic(string path, Action<Stream> write, string backupPath = null)
        {
            if (string.IsNullOrEmpty(path) || write == null)
            {
                return false;
            }
            // The temporary name is the target path plus strings from the table and a fresh GUID;
            // CreateNew makes a name collision throw rather than overwrite.
            var text = path + StringTable.StringAt143() + Guid.NewGuid().ToString(StringTable.GetString446())
                + StringTable.GetString447();
            try
            {
                var directoryName = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(directoryName))
                {
                    Directory.CreateDirectory(directoryName);
                }
                using (var fileStream = new FileStream(text, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    write(fileStream);
                    // Flush(true) pushes the data to disk before the file is moved into place.
                    fileStream.Flush(true);
                }
                // A plain move is enough when the target is absent. If the target appears in the
                // meantime, the IOException is swallowed and File.Replace runs instead.
                if (!File.Exists(path))
                {
                    try
                    {
                        File.Move(text, path);
                        return true;
                    }
                    catch (IOException) when (File.Exists(path))
                    {
                    }
                }
                File.Replace(text, path, string.IsNullOrEmpty(backupPath) ? null : backupPath, true);
                return true;
            }
            catch
            {
                return false;
            }
            finally
            {
                try
                {
                    if (File.Exists(text))
                    {
                        File.Delete(text);
                    }
                }
                catch
                {
                }
            }
        }

        public static FileStream OpenReadShared(string path)
        {
            return new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
        }
    }
}

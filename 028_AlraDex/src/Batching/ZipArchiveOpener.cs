/*
 * Opens a zip file for reading. It first opens the file in place with read, write and delete
 * sharing, so another process holding the file open does not block the read. On an IOException it
 * copies the file to a uniquely named temp file and opens the copy with DeleteOnClose, so
 * disposing the archive removes the copy. Any other failure is turned into a message by
 * RevitErrors.ExplainFile and returned through error, along with null. The caller owns the
 * returned archive and must dispose it.
 */
using System;
using System.IO;
using System.IO.Compression;

namespace Batching
{
    /// Opens the archive in place, or from a temporary copy when the file is locked.
    public static class ZipArchiveOpener
    {
        public static ZipArchive OpenZip(string path, out string error)
        {
            error = null;
            FileStream primary = null;
            try
            {
                primary = new FileStream(path, FileMode.Open, FileAccess.Read,
                                         FileShare.Read | FileShare.Write | FileShare.Delete);
                return new ZipArchive(primary, ZipArchiveMode.Read, leaveOpen: false);
            }
            catch (IOException)
            {
                // Only an IOException falls through to the copy; the original stream is released
                // first so the copy can read the file.
                if (primary != null) primary.Dispose();
            }
            catch (Exception ex)
            {
                if (primary != null) primary.Dispose();
                error = AlraDex.Core.RevitErrors.ExplainFile(path, ex);
                return null;
            }

            string temp;
            try
            {
                temp = Path.Combine(Path.GetTempPath(),
                                    "AlraDex_view_" + Guid.NewGuid().ToString("N") + Path.GetExtension(path));
                File.Copy(path, temp, overwrite: true);
            }
            catch (Exception ex)
            {
                error = AlraDex.Core.RevitErrors.ExplainFile(path, ex);
                return null;
            }

            FileStream s = null;
            try
            {
                s = new FileStream(temp, FileMode.Open, FileAccess.Read, FileShare.Read,
                                   bufferSize: 4096, FileOptions.DeleteOnClose);
                return new ZipArchive(s, ZipArchiveMode.Read, leaveOpen: false);
            }
            catch (Exception ex)
            {
                // If the stream opened, disposing it deletes the temp file through DeleteOnClose.
                // If the FileStream constructor itself failed, the copy is deleted by hand.
                if (s != null) s.Dispose();
                else Delete(temp);
                error = AlraDex.Core.RevitErrors.ExplainFile(path, ex);
                return null;
            }
        }

        private static void Delete(string path)
        {
            try { File.Delete(path); } catch { }
        }
    }
}

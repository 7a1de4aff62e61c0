using System;
using System.IO;
using System.IO.Compression;

namespace AlraDex.Core.Xlsx
{
    /// <summary>
    /// Открывает xlsx по полному пути с разделяемым доступом на чтение.
    ///
    /// Файл может быть в этот момент открыт в Excel: Excel держит его без разделения доступа,
    /// и обычный open даёт «The process cannot access the file» без пояснения. Тогда читается
    /// временная копия, которая удаляется при закрытии.
    /// </summary>
    public static class XlsxZip
    {
        public static System.IO.Compression.ZipArchive Open(string path, out string error)
        {
            error = null;
            System.IO.FileStream stream = null;
            string copy;
            try
            {
                stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                    FileShare.Read | FileShare.Write | FileShare.Delete);
                // leaveOpen is false, so disposing the archive also closes the stream, and with it
                // the temp copy.
                return new ZipArchive(stream, ZipArchiveMode.Read, false);
            }
            catch (IOException)
            {
                if (stream != null) stream.Dispose();
            }
            catch (Exception ex)
            {
                if (stream != null) stream.Dispose();
                error = RevitErrors.ExplainFile(path, ex);
                return null;
            }
            try
            {
                // A fresh GUID name keeps two concurrent opens from colliding on one temp file;
                // the extension is kept from the source.
                copy = System.IO.Path.Combine(System.IO.Path.GetTempPath(),
                    "AlraDex_" + System.Guid.NewGuid().ToString("N") + System.IO.Path.GetExtension(path));
                File.Copy(path, copy, true);
            }
            catch (Exception ex)
            {
                error = RevitErrors.ExplainFile(path, ex);
                return null;
            }
            FileStream archive = null;
            try
            {
                // DeleteOnClose removes the copy once the returned archive is disposed, so the
                // caller owns cleanup simply by disposing.
                archive = new FileStream(copy, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, FileOptions.DeleteOnClose);
                return new ZipArchive(archive, ZipArchiveMode.Read, false);
            }
            catch (Exception ex)
            {
                // If the stream opened, closing it deletes the file; only when it never opened
                // must the copy be removed by hand.
                if (archive != null) archive.Dispose();
                else TryDeleteQuiet(copy);
                error = RevitErrors.ExplainFile(path, ex);
                return null;
            }
        }

        private static void TryDeleteQuiet(string path)
        {
            try { File.Delete(path); } catch { }
        }
    }
}

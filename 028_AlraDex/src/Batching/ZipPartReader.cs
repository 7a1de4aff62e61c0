/*
 * Reads parts of Office Open XML zip packages under size limits. OpenPartStream rejects an entry
 * whose declared length is over the limit. It also wraps the stream in LimitedStream, which counts
 * the bytes actually read and throws once past the limit, so an understated declared size is still
 * caught. LoadXmlPart applies the 50 MiB limit and parses with DTDs prohibited, no resolver, and
 * comments, processing instructions and whitespace dropped. GetReadableText joins an element's
 * text runs and decodes _xHHHH_ escapes.
 */
using System;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace Batching
{
    internal static class ZipPartReader
    {
        internal static readonly XNamespace DocumentNamespace =
            "http://schemas.openxmlformats.org/wordprocessingml/2006/main";

        /// <summary>
        /// Limit for parts read as a stream instead of being loaded whole: 100 MiB.
        /// </summary>
        internal const long MaxStreamedPartBytes = 100L * 1024 * 1024;

        /// <summary>
        /// Smaller limit for parts parsed into an in-memory XDocument: 50 MiB.
        /// </summary>
        internal const long MaxDomPartBytes = 50L * 1024 * 1024;

        internal static Stream OpenPartStream(ZipArchive zip, string name, long maxBytes, string what)
        {
            ZipArchiveEntry entry = zip.GetEntry(name);
            if (entry == null) return null;
            // Returns null for a missing part and throws InvalidDataException when the declared
            // size is too large.
            if (entry.Length > maxBytes) throw Oversized(what, maxBytes);

            return new LimitedStream(entry.Open(), maxBytes, what);
        }

        internal static XDocument LoadXmlPart(ZipArchive zip, string name, string what)
        {
            using (Stream s = OpenPartStream(zip, name, MaxDomPartBytes, what))
            {
                if (s == null) return null;
                // The reader leaves the stream open (CloseInput false); the outer using disposes
                // it, which also disposes the entry stream.
                using (XmlReader r = CreateSafeReader(s))
                    return XDocument.Load(r);
            }
        }

        internal static XmlReader CreateSafeReader(Stream s)
        {
            var xs = new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver   = null,
                IgnoreComments               = true,
                IgnoreProcessingInstructions = true,
                IgnoreWhitespace             = true,
                CloseInput = false
            };
            return XmlReader.Create(s, xs);
        }

        /// Text runs inside a deleted-revision element are skipped. The runs are looked up in the
        /// element's own namespace, so a spreadsheet cell or shared string reads like a document paragraph.
        internal static string GetReadableText(XElement el)
        {
            if (el == null) return string.Empty;
            var sb = new System.Text.StringBuilder();

            // Looks for "t" in the element's own namespace, while the deleted-revision check below
            // always uses the Word namespace.
            foreach (XElement txt in el.Descendants(el.Name.Namespace + "t"))
            {
                // Runs nested at any depth inside a deleted-revision element are dropped.
                if (txt.Ancestors(DocumentNamespace + "del").Any()) continue;
                sb.Append((string)txt);
            }
            return DecodeEscapedText(sb.ToString());
        }

        internal static string DecodeEscapedText(string s)
        {
            // Fast path: text without "_x" is returned as is, and null becomes an empty string.
            if (string.IsNullOrEmpty(s) || s.IndexOf("_x", StringComparison.Ordinal) < 0) return s ?? string.Empty;
            var sb = new System.Text.StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                int code;
                // Example: in "A_x000D_B", at i = 1 the characters '_', 'x' and '_' at i + 6 match
                // and "000D" parses as 13. A carriage return is appended, and i moves past the
                // seven-character escape.
                if (s[i] == '_' && i + 6 < s.Length && s[i + 1] == 'x' && s[i + 6] == '_' &&
                    int.TryParse(s.Substring(i + 2, 4),
                                 System.Globalization.NumberStyles.AllowHexSpecifier,
                                 System.Globalization.CultureInfo.InvariantCulture, out code))
                {
                    sb.Append((char)code);
                    i += 6;
                    continue;
                }
                sb.Append(s[i]);
            }
            return sb.ToString();
        }

        private static InvalidDataException Oversized(string what, long maxBytes)
        {
            // Example: a 50 MiB limit gives a message ending in "больше чем 50 МБ."
            return new InvalidDataException(what + " больше чем " + (maxBytes / (1024 * 1024)).ToString(CultureInfo.InvariantCulture) + " МБ.");
        }

        private sealed class LimitedStream : Stream
        {
            private readonly Stream _inner;
            private readonly long   _limit;
            private readonly string _what;
            private long            _read;

            public LimitedStream(Stream inner, long limit, string what)
            {
                _inner = inner;
                _limit = limit;
                _what  = what;
            }

            public override int Read(byte[] buffer, int offset, int count)
            {
                // The count is checked after the read, so up to one buffer beyond the limit is
                // read before the exception.
                int n = _inner.Read(buffer, offset, count);
                _read += n;
                if (_read > _limit) throw Oversized(_what, _limit);
                return n;
            }

            public override bool CanRead  { get { return true; } }
            public override bool CanSeek  { get { return false; } }
            public override bool CanWrite { get { return false; } }
            public override long Length   { get { throw new NotSupportedException(); } }
            public override long Position { get { return _read; } set { throw new NotSupportedException(); } }
            public override void Flush() { }
            public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
            public override void SetLength(long value) { throw new NotSupportedException(); }
            public override void Write(byte[] buffer, int offset, int count) { throw new NotSupportedException(); }
            /// <summary>
            /// Disposing the wrapper disposes the zip entry stream as well.
            /// </summary>
            protected override void Dispose(bool disposing) { if (disposing) _inner.Dispose(); base.Dispose(disposing); }
        }
    }
}

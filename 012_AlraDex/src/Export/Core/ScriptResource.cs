using System;
using System.IO;
using System.Text;
using StringResources;

namespace Export.Core
{
    /// <summary>Embedded PDF settings script and its encoded command line form.</summary>
    public static class ScriptResource
    {
        public const string ResourceName = "AlraDex.SheetExport.Add-PaperForms.ps1";
        public const int CommandLineLimit = 32767;

        /// <summary>
        /// Text of the embedded script; null if the resource is missing.
        /// </summary>
        public static string ReadScriptResource()
        {
            using (var old = typeof(ScriptResource).Assembly.GetManifestResourceStream(StringPool.GetString309()))
            {
                // A missing resource gives a null stream, which is returned as null text.
                if (old == null) return null;

                // With BOM detection on, a file that starts with a byte-order mark is decoded in
                // that encoding; otherwise UTF-8 is used.
                using (var reader = new StreamReader(old, Encoding.UTF8, true))
                    return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// Prefix followed by the Base64 of the UTF-16 text.
        /// </summary>
        public static string EncodeScript(string script)
        {
            // Encoding.Unicode is UTF-16LE, two bytes per character, and Base64 adds a third. A
            // 1000-character script becomes 2000 bytes and 2668 Base64 characters.
            return StringPool.GetString310()
                + Convert.ToBase64String(Encoding.Unicode.GetBytes(script ?? string.Empty));
        }

        /// <summary>Inverse of <see cref="EncodeScript"/>; null if the prefix is missing.</summary>
        public static string DecodeScript(string commandLine)
        {
            var start = (commandLine ?? string.Empty).IndexOf(StringPool.GetString311(), StringComparison.Ordinal);
            if (start < 0) return null;

            // Everything after the prefix is trimmed and decoded; text that is not valid Base64
            // throws FormatException.
            return Encoding.Unicode.GetString(Convert.FromBase64String(
                commandLine.Substring(start + StringPool.GetString311().Length).Trim()));
        }
    }
}

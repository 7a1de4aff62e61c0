/*
 * Encrypts and decrypts strings with the Windows Data Protection API through crypt32 calls, and
 * builds a masked form of a string for display. Protect encodes text as UTF-8, copies it to
 * unmanaged memory, encrypts it under the current user's DPAPI scope and returns Base64. Unprotect
 * reverses those steps. Both return an empty string on empty input, on API failure or on any
 * exception, so an empty result covers all of these cases. Unmanaged buffers are released in
 * finally blocks: input buffers with FreeHGlobal, API output with LocalFree.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace App.Security
{
    public static class DpapiProtector
    {
        /// <summary>
        /// Value 1 is CRYPTPROTECT_UI_FORBIDDEN, so a call that would need a prompt fails instead
        /// of showing one.
        /// </summary>
        private const int CryptProtectUiForbidden = 1;
        
        [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CryptProtectData(ref DataBlob pDataIn, string szDataDescr, 
            IntPtr pOptionalEntropy, IntPtr pvReserved, IntPtr pPromptStruct, int dwFlags, 
            ref DataBlob pDataOut);
            
        [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CryptUnprotectData(ref DataBlob pDataIn, IntPtr ppszDataDescr, 
            IntPtr pOptionalEntropy, IntPtr pvReserved, IntPtr pPromptStruct, int dwFlags, 
            ref DataBlob pDataOut);

        /// <summary>
        /// Mirrors the native DATA_BLOB, a byte count followed by a pointer; sequential layout
        /// keeps that field order for marshalling.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct DataBlob
        {
            public int cbData;
            public IntPtr pbData;
        }

        [DllImport("kernel32.dll")]
        private static extern IntPtr LocalFree(IntPtr hMem);

        public static string Protect(string k)
        {
            if (string.IsNullOrEmpty(k))
            {
                return string.Empty;
            }

            byte[] l = Encoding.UTF8.GetBytes(k);
            DataBlob m = new DataBlob();
            DataBlob n = new DataBlob();

            try
            {
                m.cbData = l.Length;
                m.pbData = Marshal.AllocHGlobal(l.Length);
                Marshal.Copy(l, 0, m.pbData, l.Length);

                // The result of la.Messages.J() is passed as the stored description. No extra
                // entropy is given, so only the DPAPI user scope protects the data.
                bool o = CryptProtectData(ref m, la.Messages.J(), IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, CryptProtectUiForbidden, ref n);
                if (!o)
                {
                    return string.Empty;
                }

                // DPAPI allocates the output buffer itself, so it is copied into a managed array
                // before the finally block frees it with LocalFree.
                byte[] p = new byte[n.cbData];
                Marshal.Copy(n.pbData, p, 0, n.cbData);
                return Convert.ToBase64String(p);
            }
            catch
            {
                return string.Empty;
            }
            finally
            {
                if (m.pbData != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(m.pbData);
                }

                if (n.pbData != IntPtr.Zero)
                {
                    LocalFree(n.pbData);
                }
            }
        }

        public static string Unprotect(string k)
        {
            if (string.IsNullOrEmpty(k))
            {
                return string.Empty;
            }

            DataBlob l = new DataBlob();
            DataBlob m = new DataBlob();

            try
            {
                // Malformed Base64 throws FormatException here, which the catch turns into an
                // empty string.
                byte[] n = Convert.FromBase64String(k);
                l.cbData = n.Length;
                l.pbData = Marshal.AllocHGlobal(n.Length);
                Marshal.Copy(n, 0, l.pbData, n.Length);

                // The description pointer is zero, so the description stored by Protect is not
                // read back.
                bool o = CryptUnprotectData(ref l, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, CryptProtectUiForbidden, ref m);
                if (!o)
                {
                    return string.Empty;
                }

                byte[] p = new byte[m.cbData];
                Marshal.Copy(m.pbData, p, 0, m.cbData);
                return Encoding.UTF8.GetString(p);
            }
            catch
            {
                return string.Empty;
            }
            finally
            {
                if (l.pbData != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(l.pbData);
                }

                if (m.pbData != IntPtr.Zero)
                {
                    LocalFree(m.pbData);
                }
            }
        }

        public static string Mask(string k)
        {
            if (string.IsNullOrWhiteSpace(k))
            {
                return string.Empty;
            }

            string l = k.Trim();
            // Trimmed values of eight or fewer characters are fully hidden, so "abcd5678" becomes
            // eight bullets.
            if (l.Length <= 8)
            {
                return new string('•', l.Length);
            }

            // Longer values keep the first three and last four characters around la.Messages.v().
            // For example, "abcdefghijkl" yields "abc", then that text, then "ijkl".
            return l.Substring(0, 3) + la.Messages.v() + l.Substring(l.Length - 4);
        }
    }
}

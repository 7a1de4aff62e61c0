using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Microsoft.Win32;

namespace AlraDex.Core.Licensing
{
    /// <summary>
    /// Machine hardware identity, for the subscription's seat-enrollment bookkeeping
    /// (<c>alradex_hwid_{user_service_id}</c> in account storage).
    ///
    /// The raw identifiers never leave this class: only their SHA-256 fingerprint is exposed.
    /// </summary>
    public static class Hwid
    {
        private static string _value;

        /// <summary>Volume information of a volume root, kernel32-only (no WMI).</summary>
        [DllImport("kernel32.dll", EntryPoint = "GetVolumeInformationW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool GetVolumeInformationW(string rootPath, System.Text.StringBuilder volumeName,
            int volumeNameSize, out uint serialNumber, out uint maxComponentLength, out uint fileSystemFlags,
            System.Text.StringBuilder fileSystemName, int fileSystemNameSize);

        /// <summary>
        /// The seat identity: a fingerprint of the BIOS UUID and the system volume's serial. When both
        /// are missing it falls back to the weaker <c>|guid=</c> form (MachineGuid and machine name).
        /// </summary>
        public static string Value
        {
            get
            {
                if (_value == null)
                {
                    // Computed once per process and cached; WMI and registry reads are not
                    // repeated.
                    _value = Compute();
                }

                return _value;
            }
        }

        /// <summary>Friendly machine name recorded next to a seat.</summary>
        public static string MachineName
        {
            get
            {
                try { return Environment.MachineName; }
                catch { return "компьютер"; }
            }
        }

        private static string Compute()
        {
            string uuid = TryBoardUuid();
            string volumeSerial = TrySystemVolumeSerial();
            // Either identifier alone is enough for the strong form; a missing one stays an empty
            // field. The version tag is part of the hash, so changing it re-keys every seat.
            string raw = uuid.Length > 0 || volumeSerial.Length > 0
                ? "alradex-hwid-v1|uuid=" + uuid + "|vol=" + volumeSerial
                : "alradex-hwid-v1|guid=" + TryMachineGuid() + "|name=" + MachineName;

            // Only the hex hash leaves the class: 64 lowercase characters from 32 bytes.
            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(raw));
                System.Text.StringBuilder sb = new System.Text.StringBuilder(hash.Length * 2);
                foreach (byte b in hash)
                {
                    sb.Append(b.ToString("x2"));
                }

                return sb.ToString();
            }
        }

        /// <summary>
        /// Win32_ComputerSystemProduct.UUID, via WMI late binding, so no System.Management reference
        /// is needed. Empty when unavailable or a known placeholder value.
        /// </summary>
        private static string TryBoardUuid()
        {
            object locator = null;
            object service = null;
            object result = null;
            object item = null;
            try
            {
                Type t = Type.GetTypeFromProgID("WbemScripting.SWbemLocator");
                if (t == null)
                {
                    return string.Empty;
                }

                locator = Activator.CreateInstance(t);
                // "." is the local machine.
                service = t.InvokeMember("ConnectServer", System.Reflection.BindingFlags.InvokeMethod,
                    null, locator, new object[] { ".", @"root\cimv2" });
                result = service.GetType().InvokeMember("ExecQuery",
                    System.Reflection.BindingFlags.InvokeMethod, null, service,
                    new object[] { "SELECT UUID FROM Win32_ComputerSystemProduct" });
                // Index 0 is the first returned row; a machine with no row throws, and the catch
                // turns that into an empty string.
                item = result.GetType().InvokeMember("ItemIndex",
                    System.Reflection.BindingFlags.InvokeMethod, null, result, new object[] { 0 });
                string uuid = (item.GetType().InvokeMember("UUID",
                    System.Reflection.BindingFlags.GetProperty, null, item, null) as string
                    ?? string.Empty).Trim().ToUpperInvariant();
                return IsRealUuid(uuid) ? uuid : string.Empty;
            }
            catch
            {
                return string.Empty;
            }
            finally
            {
                // Released innermost first, and each release runs even if an earlier step threw.
                Release(item);
                Release(result);
                Release(service);
                Release(locator);
            }
        }

        private static void Release(object com)
        {
            try
            {
                if (com != null && Marshal.IsComObject(com))
                {
                    Marshal.ReleaseComObject(com);
                }
            }
            catch
            {
            }
        }

        // A real SMBIOS UUID is 36 characters. The values below are what firmware reports when a field
        // was never populated, which would give every such machine the SAME "hardware UUID".
        internal static bool IsRealUuid(string uuid)
        {
            // Anything other than the 36-character dashed form is rejected outright.
            if (string.IsNullOrEmpty(uuid) || uuid.Length != 36)
            {
                return false;
            }

            if (uuid == "00000000-0000-0000-0000-000000000000")
            {
                return false;
            }

            if (uuid == "FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF")
            {
                return false;
            }

            // A placeholder UUID shared by many virtual machines.
            if (uuid == "03000200-0400-0500-0006-000700080009")
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// The serial of the volume Windows itself runs from, read with GetVolumeInformationW.
        /// Empty when unavailable or zero.
        /// </summary>
        private static string TrySystemVolumeSerial()
        {
            try
            {
                // The root of the volume holding the system directory, such as "C:\".
                string root = System.IO.Path.GetPathRoot(Environment.SystemDirectory);
                if (string.IsNullOrEmpty(root))
                {
                    return string.Empty;
                }

                uint serial, maxComponentLength, flags;
                // Name buffers are null with size 0 because only the serial is read.
                if (!GetVolumeInformationW(root, null, 0, out serial, out maxComponentLength,
                    out flags, null, 0))
                {
                    return string.Empty;
                }

                // A zero serial is treated as missing; otherwise it is 8 lowercase hex digits.
                return serial == 0 ? string.Empty : serial.ToString("x8");
            }
            catch
            {
                return string.Empty;
            }
        }

        private static string TryMachineGuid()
        {
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                {
                    // A missing key or a non-string value gives an empty string, not null.
                    return key?.GetValue("MachineGuid") as string ?? string.Empty;
                }
            }
            catch
            {
                return string.Empty;
            }
        }
    }
}

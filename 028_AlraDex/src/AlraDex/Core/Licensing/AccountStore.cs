/*
 * Keeps one AccountState as an XML file, by default at a path under the profile folder. Load never
 * throws: a missing, unreadable or malformed file yields a fresh AccountState. Save writes a
 * helper file next to the target and swaps it in, so the target is replaced in one step rather
 * than rewritten in place. Writes and the read-check-write helpers share the Gate lock. A C# lock
 * is reentrant on one thread, so SaveIfSession and Update can call Load and Save while holding it.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using Batching;

namespace AlraDex.Core.Licensing
{
    /// <summary>
    /// Načítání a ukládání <see cref="AccountState"/> jako XML.
    /// </summary>
    public static class AccountStore
    {
        /// <summary>
        /// Properties marked XmlIgnore are skipped, so the session token and machine identifier
        /// reach the file only in their protected form.
        /// </summary>
        private static readonly XmlSerializer Serializer = new XmlSerializer(typeof(AccountState));

        // Zápisy se navzájem vylučují.
        private static readonly object Gate = new object();

        private static string DefaultPath
        {
            get { return ProfileFolder.PathOf(new string[] { la.Messages.hd() }); }
        }

        /// <summary>
        /// Stav ze zadaného <paramref name="path"/>, jinak z výchozího umístění.
        /// </summary>
        public static AccountState Load(string path = null)
        {
            // Load itself takes no lock. Callers that must not interleave with a write go through
            // SaveIfSession or Update.
            try
            {
                String p = path ?? DefaultPath;
                if (File.Exists(p))
                {
                    using (FileStream f = File.OpenRead(p))
                    {
                        AccountState s = Serializer.Deserialize(f) as AccountState;
                        if (s != null) return s;
                    }
                }
            }
            catch
            {
                // Poškozený nebo nečitelný soubor = čistý stav.
            }
            return new AccountState();
        }

        // Atomické: zapisuje do pomocného souboru a tím pak nahradí cílový.
        public static bool Save(AccountState state, string path = null)
        {
            lock (Gate)
            {
                try
                {
                    string target = path ?? DefaultPath;
                    string dir = Path.GetDirectoryName(target);
                    // A bare file name gives an empty directory, meaning the current one, so
                    // nothing is created.
                    if (!string.IsNullOrEmpty(dir))
                    {
                        Directory.CreateDirectory(dir);
                    }
                    // pomocný soubor v cílovém adresáři
                    string tmp = target + la.Messages.g() + Guid.NewGuid().ToString(la.Messages.CP()) + la.Messages.Cp();
                    try
                    {
                        using (FileStream f = File.Create(tmp))
                        {
                            Serializer.Serialize(f, state ?? new AccountState());
                        }

                        if (File.Exists(target))
                        {
                            File.Replace(tmp, target, null, true);
                        }
                        else
                        {
                            File.Move(tmp, target);
                        }
                    }
                    finally
                    {
                        // After a successful swap the helper file no longer exists, and after a
                        // failure this removes it. A failed delete is swallowed so it cannot
                        // replace the original exception.
                        try { if (File.Exists(tmp)) File.Delete(tmp); } catch { /* ignore */ }
                    }
                    return true;
                }
                catch (Exception ex)
                {
                    Diagnostics.Line(la.Messages.iE() + ex.GetType().Name + la.Messages.ag() + ex.Message);
                    // Callers learn only true or false; the exception type and message go to the
                    // diagnostic log.
                    return false;
                }
            }
        }

        /// <summary>
        /// Zapíše <paramref name="state"/>, jen když je na disku stále relace
        /// <paramref name="expectedSessionProtected"/>.
        /// </summary>
        public static bool SaveIfSession(AccountState state, string expectedSessionProtected, string path = null)
        {
            lock (Gate)
            {
                AccountState now = Load(path);
                string nowSession = now.SessionProtected ?? string.Empty;
                string expected = expectedSessionProtected ?? string.Empty;
                // Compares the protected text on disk, not the decrypted token, with null counted
                // as empty. Example: an empty expected value with no file yet loads a fresh state
                // whose SessionProtected is empty, so the save goes ahead.
                if (!string.Equals(nowSession, expected, StringComparison.Ordinal))
                {
                    return false;
                }
                return Save(state, path);
            }
        }

        /// <summary>
        /// Načte stav, nechá ho upravit a uloží ho, pokud <paramref name="change"/> vrátí true.
        /// </summary>
        internal static AccountState Update(Func<AccountState, bool> change, string path = null)
        {
            lock (Gate)
            {
                AccountState state = Load(path);
                // change edits the loaded or fresh state in place, and returning false skips the
                // write. The edited state is returned either way, also when Save reports false.
                if (change(state))
                {
                    Save(state, path);
                }
                return state;
            }
        }
    }
}

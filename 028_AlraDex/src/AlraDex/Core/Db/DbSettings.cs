using System;
using System.IO;
using System.Xml.Serialization;
using App.Security;

namespace AlraDex.Core.Db
{
    /// <summary>
    /// A MySQL/MariaDB connection kept in the profile folder as &lt;name&gt;-db.xml; in the file the
    /// password is DPAPI-protected (PasswordProtected), like the account's session.
    /// Its connection fields (Host, Port, User, Password, Database, IsFilled) stand in
    /// 030_ClashReporting/src/ClashReporting/DbSettings.cs, where this class was found under another name.
    /// </summary>
    [Serializable]
    public partial class DbSettings
    {
        /// <summary>The form the password takes in the file.</summary>
        public string PasswordProtected
        {
            get { return DpapiProtector.Protect(Password); }
            set { Password = DpapiProtector.Unprotect(value); }
        }

        /// <summary>A missing or unreadable file gives empty settings (not filled).</summary>
        public static DbSettings Load(string name)
        {
            try
            {
                string path = PathFor(name);
                if (File.Exists(path))
                {
                    using (var f = File.OpenRead(path))
                        return (DbSettings)new XmlSerializer(typeof(DbSettings)).Deserialize(f) ?? new DbSettings();
                }
            }
            catch { }
            return new DbSettings();
        }

        public void Save(string name)
        {
            string path = PathFor(name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (var f = File.Create(path))
                new XmlSerializer(typeof(DbSettings)).Serialize(f, this);
        }

        private static string PathFor(string name)
        {
            return ProfileFolder.PathOf(name + "-db.xml");
        }
    }
}

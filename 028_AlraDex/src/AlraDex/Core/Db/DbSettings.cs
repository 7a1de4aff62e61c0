using System;
using System.IO;
using System.Xml.Serialization;
using App.Security;

namespace AlraDex.Core.Db
{
    /// <summary>
    /// A MySQL/MariaDB connection kept in the profile folder as &lt;name&gt;-db.xml; in the file the
    /// password is DPAPI-protected (PasswordProtected), like the account's session.
    /// </summary>
    [Serializable]
    public class DbSettings
    {
        public string Host { get; set; } = string.Empty;
        public int Port { get; set; } = 3306;
        public string Database { get; set; } = string.Empty;
        public string User { get; set; } = string.Empty;

        [XmlIgnore]
        public string Password { get; set; } = string.Empty;

        /// <summary>The form the password takes in the file.</summary>
        public string PasswordProtected
        {
            get { return DpapiProtector.Protect(Password); }
            set { Password = DpapiProtector.Unprotect(value); }
        }

        /// <summary>The password is not required, so an empty password still counts as filled.</summary>
        [XmlIgnore]
        public bool IsFilled => !string.IsNullOrWhiteSpace(Host) && Port > 0 && !string.IsNullOrWhiteSpace(User) && !string.IsNullOrWhiteSpace(Database);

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

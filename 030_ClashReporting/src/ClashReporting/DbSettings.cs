/*
 * Connection parameters with defaults from the string table. The password is excluded from XML
 * serialization, and Clone returns a new instance carrying all five values.
 */
using Strings;

namespace AlraDex.Core.Db
{
    // Připojení k databázi ukládané spolu s nastavením uživatele.
    public partial class DbSettings
    {
        public string Host = StringTable.GetString519();
        public int Port = 3307;
        public string User = StringTable.GetString520();
        [System.Xml.Serialization.XmlIgnore]
        public string Password = string.Empty;
        public string Database = StringTable.GetString516();

        public DbSettings Clone()
        {
            return new DbSettings
            {
                Host = Host,
                Port = Port,
                User = User,
                Password = Password,
                Database = Database
            };
        }

        /// <summary>
        /// The password is not checked, so settings with an empty password still count as filled; a
        /// zero or negative port does not.
        /// </summary>
        public bool IsFilled => !string.IsNullOrWhiteSpace(Host) && Port > 0 && !string.IsNullOrWhiteSpace(User) && !string.IsNullOrWhiteSpace(Database);

        public override string ToString()
        {
            return Host + StringTable.GetString482() + Port + StringTable.GetString493() + Database;
        }
    }
}

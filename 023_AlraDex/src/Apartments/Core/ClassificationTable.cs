/*
 * A named classification table with its target parameter, enabled flag and rows, with XmlType name
 * ClassificationTable.
 */
using System.Collections.Generic;
using App.Localization;

namespace Apartments.Core
{
    /// <summary>
    /// Таблица классификации: имя, целевой параметр и строки.
    /// </summary>
    [System.Xml.Serialization.XmlType("ClassificationTable")]
    public class ClassificationTable
    {
        /// <summary>
        /// Deep copy: each row is copied through ClassificationRow.Clone, so editing the copy's
        /// rows or conditions leaves the original untouched.
        /// </summary>
        public ClassificationTable Clone()
        {
            var copy = new ClassificationTable { Name = Name, TargetParameter = TargetParameter, Enabled = Enabled };
            foreach (ClassificationRow row in Rows)
            {
                copy.Rows.Add(row.Clone());
            }
            return copy;
        }

        public override string ToString() => Name;
        public string Name { get; set; } = StringTable.GetString338();

        public string TargetParameter { get; set; } = string.Empty;

        public bool Enabled { get; set; } = true;

        public List<ClassificationRow> Rows { get; set; } = new List<ClassificationRow>();
    }
}

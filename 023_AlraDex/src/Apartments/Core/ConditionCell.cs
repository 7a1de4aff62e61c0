/*
 * One condition of a classification row: its kind, its value and its area source, with defaults
 * taken from StringTable.
 */
using System.Xml.Serialization;
using App.Localization;

namespace Apartments.Core
{
    /// <summary>
    /// Одно условие строки классификации: вид, значение и источник площади.
    /// </summary>
    [XmlType("ConditionCell")]
    public class ConditionCell
    {
        /// <summary>
        /// All three properties are strings, so the copy shares nothing mutable with the original.
        /// </summary>
        public ConditionCell Clone()
        {
            return new ConditionCell { Kind = Kind, Value = Value, AreaSource = AreaSource };
        }

        public string Kind { get; set; } = StringTable.ConditionLivingRooms();

        public string Value { get; set; } = string.Empty;

        public string AreaSource { get; set; } = StringTable.AreaAsTypes();
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace AlraDex.Apartments.Models
{
    /// <summary>
    /// Одна строка листа «типы квартир»: признаки, по которым квартира относится к этому типу.
    /// </summary>
    [XmlType("ApartmentTypeRow")]
    public class ApartmentTypeRow
    {
        public double MinArea { get; set; }

        public double MaxArea { get; set; }

        /// <summary>
        /// Null leaves mezzanine presence unconstrained; true or false requires that value.
        /// </summary>
        public bool? Mezzanine { get; set; }

        public ApartmentTypeRow Copy()
        {
            return new ApartmentTypeRow
            {
                Name = Name, LivingRooms = LivingRooms, MinArea = MinArea,
                MaxArea = MaxArea, Contains = Contains, NotContains = NotContains,
                Mezzanine = Mezzanine,
            };
        }

        /// <summary>
        /// Значения, перечисленные через «;», без пробелов по краям и без пустых.
        /// </summary>
        public static List<string> Split(string list)
        {
            // A null, empty or whitespace-only list gives an empty list, never null.
            if (string.IsNullOrWhiteSpace(list))
            {
                return new List<string>();
            }
            // Empty entries are dropped: "a; ;b;" gives ["a","b"].
            return list.Split(';').Select(v => v.Trim()).Where(v => v.Length > 0).ToList();
        }

        public override string ToString() => Name;
        public string Name { get; set; } = string.Empty;

        /// <summary>
        /// -1 is the default value for a new row.
        /// </summary>
        public int LivingRooms { get; set; } = -1;

        /// <summary>
        /// Назначения через «;».
        /// </summary>
        public string Contains { get; set; } = string.Empty;

        public string NotContains { get; set; } = string.Empty;
    }
}

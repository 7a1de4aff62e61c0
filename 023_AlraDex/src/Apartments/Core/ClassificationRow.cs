using System.Collections.Generic;

namespace Apartments.Core
{
    /// <summary>
    /// Одна строка таблицы классификации: результат и условия, при которых он назначается.
    /// </summary>
    [System.Xml.Serialization.XmlType("ClassificationRow")]
    public class ClassificationRow
    {
        /// <summary>
        /// Глубокая копия строки вместе с условиями.
        /// </summary>
        public ClassificationRow Clone()
        {
            // Conditions are cloned one by one, so editing the copy's conditions leaves the source
            // row unchanged.
            var copy = new ClassificationRow { Result = Result, Enabled = Enabled };
            foreach (ConditionCell condition in Conditions)
            {
                copy.Conditions.Add(condition.Clone());
            }
            return copy;
        }

        public override string ToString() => Result;

        /// <summary>
        /// Значение, которое назначает строка.
        /// </summary>
        public string Result { get; set; } = string.Empty;

        /// <summary>
        /// Rows start enabled and with an empty result and no conditions.
        /// </summary>
        public bool Enabled { get; set; } = true;

        public List<ConditionCell> Conditions { get; set; } = new List<ConditionCell>();
    }
}

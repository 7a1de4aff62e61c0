namespace AlraDex.SystemSchemes.Services
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// Имя системы у элемента: у элемента нескольких систем Revit пишет все имена через запятую.
    /// </summary>
    public static class SystemNames
    {
        /// <summary>Имена по одному, без пробелов по краям, пустых и повторов (без учёта регистра).</summary>
        public static List<string> Split(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return new List<string>();
            }
            return value.Split(',')
                .Select(name => name.Trim())
                .Where(name => name.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
    }

    /// <summary>Естественный порядок строк: «Система 2» раньше «Система 10».</summary>
    public sealed class NaturalComparer : IComparer<string>
    {
        public static readonly NaturalComparer Instance = new NaturalComparer();

        public int Compare(string x, string y)
        {
            return AlraDex.ClashManager.ViewModels.ClashFilter.NaturalCompare(x, y);
        }
    }
}

using System;

namespace AlraDex.ViewFilters.Services
{
    /// <summary>The lists' base order: by category, then by name, in the user's culture.</summary>
    public static class ListOrder
    {
        /// <summary>Null category or name sorts as empty.</summary>
        public static int Compare(string firstCategory, string firstName, string secondCategory, string secondName)
        {
            int byCategory = StringComparer.CurrentCulture.Compare(firstCategory ?? string.Empty, secondCategory ?? string.Empty);
            return byCategory != 0 ? byCategory : StringComparer.CurrentCulture.Compare(firstName ?? string.Empty, secondName ?? string.Empty);
        }
    }
}

using System;

namespace AlraDex.Openings.ViewModels
{
    /// <summary>
    /// Generic class to hold name-value pairs, like enums
    /// </summary>
    /// <typeparam name="T">type to hold</typeparam>
    public class Option<T>
    {
        /// <summary>
        /// Backing type
        /// </summary>
        public T Value { get; set; }

        /// <summary>
        /// Name 
        /// </summary>
        public string Display { get; set; }

        /// <summary>
        /// Creates mapping
        /// </summary>
        /// <param name="value"><see cref="Value"/></param>
        /// <param name="display"><see cref="Display"/></param>
        public Option(T value, String display)
        {
            // No null check; either argument may be null and is stored as given.
            Value = value;
            Display = display;
        }

        /// <summary>
        /// Get string representation
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // WPF falls back to ToString when no DisplayMemberPath or template is set, so list
            // items show this label; a null Display gives an empty item rather than the type name.
            return Display;
        }
    }
}

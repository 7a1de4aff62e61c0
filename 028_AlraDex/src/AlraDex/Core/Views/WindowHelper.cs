using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Interop;

namespace AlraDex.Core.Views
{
    /// <summary>Opening the add-in's windows over Revit.</summary>
    public static partial class WindowHelper
    {
        // the open window of each type shown exclusively
        private static readonly Dictionary<Type, Window> Exclusive = new Dictionary<Type, Window>();

        /// <summary>
        /// Shows the window that create makes, modeless over the owner handle; false, and nothing
        /// made, while a window of this type is still open.
        /// </summary>
        public static bool ShowExclusive<T>(IntPtr? owner, Func<T> create) where T : Window
        {
            if (Exclusive.ContainsKey(typeof(T))) return false;

            T window = create();
            if (owner.HasValue) new WindowInteropHelper(window).Owner = owner.Value;
            Exclusive[typeof(T)] = window;
            window.Closed += (s, e) => Exclusive.Remove(typeof(T));
            window.Show();
            return true;
        }
    }
}

using System;
using System.Collections;
using System.Reflection;

namespace AlraDex.Core.Ribbon
{
    /// <summary>
    /// The Autodesk Ribbon model itself (AdWindows): the tabs, the panels and the item tree,
    /// reached by reflection.
    /// </summary>
    internal static class AdRibbon
    {
        /// <summary>
        /// <c>ComponentManager.Ribbon</c> — the model Revit paints the ribbon from. It lives in
        /// <c>AdWindows</c>, so both the type and the member are taken by name.
        /// </summary>
        public static object Root()
        {
            // Any reflection failure yields null, so every caller treats the Ribbon model as
            // absent rather than faulting.
            try
            {
                Type manager = Type.GetType("Autodesk.Windows.ComponentManager, AdWindows");
                if (manager == null) return null;
                PropertyInfo ribbon = manager.GetProperty("Ribbon",
                    BindingFlags.Public | BindingFlags.Static);
                return ribbon != null ? ribbon.GetValue(null, null) : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// An item of the Ribbon model by the tail of its identifier; when the panel does not
        /// match, the whole tab is searched.
        /// </summary>
        public static object FindItem(string tabName, string panelName, string name)
        {
            // The search is scoped to the panel first. Only when a panel was given and nothing
            // matched is the whole tab searched again. For example, panel "Tools" with an item
            // whose id lacks "%Tools%" is found on the second pass.
            object item = Find(tabName, panelName, name);
            return item != null || string.IsNullOrEmpty(panelName)
                ? item
                : Find(tabName, null, name);
        }

        private static object Find(string tabName, string panelName, string name)
        {
            // Without this guard an empty name would make the "%" tail match any id ending in "%".
            if (string.IsNullOrEmpty(name)) return null;
            IEnumerable tabs = Prop(Root(), "Tabs") as IEnumerable;
            if (tabs == null) return null;
            foreach (object tab in tabs)
            {
                if (!IsTab(tab, tabName)) continue;
                IEnumerable panels = Prop(tab, "Panels") as IEnumerable;
                if (panels == null) continue;
                foreach (object panel in panels)
                {
                    // Prop passes null through each step, so a panel without Source or Items is
                    // skipped, not an error.
                    IEnumerable items =
                        Prop(Prop(panel, "Source"), "Items") as IEnumerable;
                    object found = items != null ? FindIn(items, panelName, name) : null;
                    if (found != null) return found;
                }
            }
            return null;
        }

        /// <summary>
        /// Every label wrapped back onto one line, in this tab.
        /// </summary>
        public static int UnwrapTitles(string tabName)
        {
            int restored = 0;
            IEnumerable tabs = Prop(Root(), "Tabs") as IEnumerable;
            if (tabs == null) return restored;
            foreach (object tab in tabs)
            {
                if (!IsTab(tab, tabName)) continue;
                IEnumerable panels = Prop(tab, "Panels") as IEnumerable;
                if (panels == null) continue;
                foreach (object panel in panels)
                {
                    restored += RibbonTitles.Unwrap(
                        Prop(Prop(panel, "Source"), "Items") as IEnumerable);
                }
            }
            return restored;
        }

        /// <summary>
        /// The identifier the Ribbon gives an item, or null when the model hides it.
        /// </summary>
        public static string IdOf(object item)
        {
            return Prop(item, "Id") as string;
        }

        public static bool IsNamed(object item, string name)
        {
            string id = IdOf(item);
            // The name must be the whole tail after a "%". An id ending "%Tools%Align" matches
            // "Align" but not "ign".
            return !string.IsNullOrEmpty(id) && !string.IsNullOrEmpty(name)
                && id.EndsWith("%" + name, StringComparison.Ordinal);
        }

        /// <summary>
        /// Makes <paramref name="itemName"/> the current item of the list named
        /// <paramref name="listName"/>.
        /// </summary>
        /// <remarks>
        /// <c>IsSynchronizedWithCurrentItem</c> is switched on first when it is writable and off.
        /// </remarks>
        public static bool SetCurrent(string tabName, string listName, string itemName)
        {
            // The list is looked up across the whole tab, and the first item whose id ends in the
            // name wins.
            object list = FindItem(tabName, null, listName);
            IEnumerable items = Prop(list, "Items") as IEnumerable;
            if (items == null) return false;

            object target = null;
            foreach (object item in items)
            {
                if (IsNamed(item, itemName)) { target = item; break; }
            }
            if (target == null) return false;

            try
            {
                Type owner = list.GetType();
                PropertyInfo synchronized = owner.GetProperty("IsSynchronizedWithCurrentItem");
                PropertyInfo current = owner.GetProperty("Current");
                // This returns before IsSynchronizedWithCurrentItem is touched, so a list whose
                // Current is read-only is left unchanged.
                if (current == null || !current.CanWrite) return false;

                // Synchronisation is switched on before Current is set, and only when it is
                // writable and off. A value already true is not written again.
                if (synchronized != null && synchronized.CanWrite)
                {
                    bool locked = synchronized.GetValue(list, null) is bool b && b;
                    if (!locked) synchronized.SetValue(list, true, null);
                }
                current.SetValue(list, target, null);
                // Success is judged by reading Current back, not by the setter returning.
                return ReferenceEquals(current.GetValue(list, null), target);
            }
            catch { return false; }
        }

        /// <summary>
        /// Stops a panel or a split button from moving between the sizes the Ribbon can lay
        /// it out in.
        /// </summary>
        /// <remarks>
        /// Sets <c>ResizeStyle</c> to <c>NoResize</c> and, when given, the minimum width.
        /// </remarks>
        public static bool KeepSize(object item, double minWidth = 0)
        {
            if (item == null) return false;
            try
            {
                PropertyInfo style = item.GetType().GetProperty("ResizeStyle");
                if (style == null || !style.CanWrite || !style.PropertyType.IsEnum)
                    return false;
                // Enum.Parse throws when the enum has no NoResize member; the catch turns that
                // into false.
                object none = Enum.Parse(style.PropertyType, "NoResize");
                style.SetValue(item, none, null);
                // MinWidth is written only after NoResize has been read back. A MinWidth that
                // cannot be set does not change the true result.
                if (!Equals(style.GetValue(item, null), none)) return false;
                // A zero or negative width leaves MinWidth as it is.
                if (minWidth > 0)
                {
                    PropertyInfo width = item.GetType().GetProperty("MinWidth");
                    if (width != null && width.CanWrite && width.PropertyType == typeof(double))
                        width.SetValue(item, minWidth, null);
                }
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// The <c>RibbonPanel</c> of a tab, told by its name or its <c>%Panel</c> identifier tail.
        /// </summary>
        public static object FindPanel(string tabName, string panelName)
        {
            if (string.IsNullOrEmpty(panelName)) return null;
            IEnumerable tabs = Prop(Root(), "Tabs") as IEnumerable;
            if (tabs == null) return null;
            foreach (object tab in tabs)
            {
                if (!IsTab(tab, tabName)) continue;
                IEnumerable panels = Prop(tab, "Panels") as IEnumerable;
                if (panels == null) continue;
                foreach (object panel in panels)
                {
                    object source = Prop(panel, "Source");
                    string id = Prop(source, "Id") as string;
                    // A panel matches on an exact Name or on an id ending in "%" plus the name.
                    // The panel itself is returned, not its Source.
                    if (string.Equals(Prop(source, "Name") as string, panelName, StringComparison.Ordinal)
                        || (!string.IsNullOrEmpty(id)
                            && id.EndsWith("%" + panelName, StringComparison.Ordinal)))
                    {
                        return panel;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Adds and removes flags in a panel's <c>ResizeStyle</c>.
        /// </summary>
        /// <remarks>
        /// The enumeration is matched by name rather than referenced: its type lives in AdWindows,
        /// exactly as <see cref="Root"/> reaches <c>ComponentManager</c> by name.
        /// </remarks>
        public static bool PanelStyle(object panel, string[] add, string[] remove)
        {
            if (panel == null) return false;
            try
            {
                PropertyInfo style = panel.GetType().GetProperty("ResizeStyle");
                if (style == null || !style.CanWrite || !style.PropertyType.IsEnum)
                    return false;
                Type enumType = style.PropertyType;
                // The flags are combined as a long, so any integer underlying type works. Names
                // the enum lacks are skipped, and a null array counts as empty.
                long bits = Convert.ToInt64(style.GetValue(panel, null));
                foreach (string name in add ?? new string[0])
                    if (Enum.IsDefined(enumType, name)) bits |= Convert.ToInt64(Enum.Parse(enumType, name));
                // Removal runs after adding, so a name in both arrays ends up cleared. For
                // example, bits 0101 plus 0010 gives 0111; removing 0001 then gives 0110.
                foreach (string name in remove ?? new string[0])
                    if (Enum.IsDefined(enumType, name)) bits &= ~Convert.ToInt64(Enum.Parse(enumType, name));
                object value = Enum.ToObject(enumType, bits);
                style.SetValue(panel, value, null);
                // The result is the value read back, which can differ from the value just set.
                return Equals(style.GetValue(panel, null), value);
            }
            catch { return false; }
        }

        /// <summary>
        /// This returns null for a null owner, a missing property, or a getter or lookup that
        /// throws, so property chains need no null checks.
        /// </summary>
        public static object Prop(object owner, string name)
        {
            if (owner == null) return null;
            try
            {
                PropertyInfo property = owner.GetType().GetProperty(name);
                return property != null ? property.GetValue(owner, null) : null;
            }
            catch { return null; }
        }

        private static bool IsTab(object tab, string tabName)
        {
            // A null or empty tab name matches every tab.
            if (string.IsNullOrEmpty(tabName)) return true;
            // The tab matches on Id, Title or Name, each compared ordinally.
            return string.Equals(Prop(tab, "Id") as string, tabName, StringComparison.Ordinal)
                || string.Equals(Prop(tab, "Title") as string, tabName, StringComparison.Ordinal)
                || string.Equals(Prop(tab, "Name") as string, tabName, StringComparison.Ordinal);
        }

        private static object FindIn(IEnumerable items, string panelName, string name)
        {
            foreach (object item in items)
            {
                if (item == null) continue;
                string id = IdOf(item);
                // A panel filter needs "%panel%" inside the id, so the panel must be a middle
                // segment, never the tail.
                if (!string.IsNullOrEmpty(id) && id.EndsWith("%" + name, StringComparison.Ordinal)
                    && (string.IsNullOrEmpty(panelName)
                        || id.IndexOf("%" + panelName + "%", StringComparison.Ordinal) >= 0))
                {
                    return item;
                }
                // The search is depth-first: an item is tested before its children, and the
                // children of a non-matching item are searched too.
                IEnumerable children = Prop(item, "Items") as IEnumerable;
                object deeper = children != null ? FindIn(children, panelName, name) : null;
                if (deeper != null) return deeper;
            }
            return null;
        }
    }
}

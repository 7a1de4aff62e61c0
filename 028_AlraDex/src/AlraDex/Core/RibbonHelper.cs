/*
 * Creates or reuses ribbon panels and lays out their buttons in a deferred pass. GetOrCreatePanel
 * resolves each panel name through the shared NameOwners map, so a second section asking for the
 * same title on the same tab gets its own native panel. Stack and SlideOut only queue buttons;
 * nothing reaches the ribbon until FlushPendingButtons adds them and empties both queues.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.UI;
using AlraDex.Core.Ribbon;

namespace AlraDex.Core
{
    // ribbon layout engine — centralized panel creation + dedup of panel names between components
    public static class RibbonHelper
    {
        // tab|title → section that owns that native panel name
        private static readonly Dictionary<string, RibbonSection> NameOwners = new(StringComparer.Ordinal);

        /// <summary>
        /// Matches existing panels by the resolved Name, not the title, so a panel owned by another
        /// section is never reused for this one.
        /// </summary>
        public static RibbonPanel GetOrCreatePanel(this UIControlledApplication app, string tab, string title, RibbonSection owner)
        {
            var name = Resolve(tab, title, owner);

            RibbonPanel panel = null;
            foreach (var p in app.GetRibbonPanels(tab))
                if (p.Name == name) { panel = p; break; }

            if (panel == null)
            {
                panel = app.CreateRibbonPanel(tab, name);
                // Sets the caption back to the requested title so the suffixed name is not what
                // appears; a failure here is ignored.
                if (name != title) { try { panel.Title = title; } catch { } }
            }

            // An Always panel is left out of the layout, whose Apply hides every registered panel
            // outside Common and the selected section.
            if (owner != RibbonSection.Always) RibbonLayout.Register(panel, owner);
            return panel;
        }

        private static string Resolve(string tab, string title, RibbonSection owner)
        {
            var key = (tab ?? string.Empty) + "|" + (title ?? string.Empty);
            // The first owner of a tab and title keeps the plain title; a null tab or title counts
            // as empty. Example: section A claims Tools and gets Tools, section B then gets Tools
            // plus a zero-width space plus B, and A asking again still gets Tools.
            if (!NameOwners.TryGetValue(key, out var existing)) { NameOwners[key] = owner; return title; }
            return existing == owner ? title : title + "\u200B" + owner.ToString();
        }

        public static string GetPanelTitle(RibbonPanel panel)
        {
            if (panel == null) return string.Empty;
            try { var t = panel.Title; if (!string.IsNullOrEmpty(t)) return t; } catch { }
            try { return panel.Name ?? string.Empty; } catch { return string.Empty; }
        }

        private static readonly List<ButtonEntry> Small = new();
        private static readonly List<ButtonEntry> Hidden = new();

        private class ButtonEntry { public RibbonPanel Panel; public PushButtonData Data; public bool IconOnly; }

        public static void Stack(RibbonPanel panel, PushButtonData data, bool iconOnly = false)
        {
            if (panel == null || data == null) return;
            Small.Add(new ButtonEntry { Panel = panel, Data = data, IconOnly = iconOnly });
        }

        public static void SlideOut(RibbonPanel panel, PushButtonData data)
        {
            if (panel == null || data == null) return;
            Hidden.Add(new ButtonEntry { Panel = panel, Data = data });
        }

        public static void FlushPendingButtons()
        {
            // Panels are handled in order of their first queued button, with full-size buttons
            // grouped before icon-only ones, so a stack never mixes the two kinds.
            foreach (var panel in Small.Select(i => i.Panel).Distinct())
            {
                var items = Small.Where(i => i.Panel == panel).ToList();

                var full = items.Where(i => !i.IconOnly).Select(i => i.Data).ToList();
                AddGrouped(panel, full);

                // icon-only items are grouped after the regular ones
                var iconOnly = items.Where(i => i.IconOnly).Select(i => i.Data).ToList();
                AddGrouped(panel, iconOnly);

                // Icon-only styling is applied by button name after the buttons are on the panel.
                foreach (var i in items.Where(i => i.IconOnly))
                    RibbonTweaks.IconOnly(i.Data.Name);
            }

            foreach (var panel in Hidden.Select(i => i.Panel).Distinct())
            {
                // If the slide-out cannot be added, that panel's hidden buttons are dropped, since
                // the queue is still cleared below.
                try { panel.AddSlideOut(); } catch { continue; }
                foreach (var d in Hidden.Where(i => i.Panel == panel).Select(i => i.Data))
                    try { panel.AddItem(d); } catch { }
            }

            Small.Clear();
            Hidden.Clear();
        }

        private static void AddGrouped(RibbonPanel panel, IList<PushButtonData> data)
        {
            int idx = 0;
            foreach (var n in GroupSizes(data.Count))
            {
                try
                {
                    if (n == 3) panel.AddStackedItems(data[idx], data[idx + 1], data[idx + 2]);
                    else if (n == 2) panel.AddStackedItems(data[idx], data[idx + 1]);
                    else panel.AddItem(data[idx]);
                }
                catch { }
                // The index advances even when the add throws, so one failed group does not shift
                // later buttons into the wrong stacks.
                idx += n;
            }
        }

        private static IEnumerable<int> GroupSizes(int count)
        {
            while (count > 0)
            {
                // Splits a count into groups of at most three without a trailing single: 7 gives
                // 3,2,2; 5 gives 3,2; 4 gives 2,2; 1 gives one lone button; 0 gives nothing.
                if (count <= 2) { yield return count; yield break; }
                if (count == 4) { yield return 2; yield return 2; yield break; }
                yield return 3;
                count -= 3;
            }
        }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace AlraDex.SheetExport.Services
{
    /// <summary>
    /// Сопоставление имени формата с размером бумаги на ТЕКУЩЕМ принтере.
    /// Разделители ("_"/пробел) игнорируются; префикс засчитывается только на границе идентификатора —
    /// чтобы "A2" не совпал с "A21".
    /// </summary>
    public class PaperSizeResolver
    {
        private readonly List<PaperSize> _sizes;

        public PaperSizeResolver(PrintManager pm)
        {
            // Takes a snapshot of the printer's paper sizes; if the printer changes later, a new
            // resolver is needed.
            _sizes = pm.PaperSizes.Cast<PaperSize>().ToList();
        }

        public IReadOnlyList<string> AvailableNames =>
            _sizes.Select(s => s.Name).OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();

        /// <summary>
        /// Removes only spaces and underscores and ignores case, so "ISO_A3" and "iso a3" both
        /// become "ISOA3".
        /// </summary>
        private static string Norm(string s) =>
            (s ?? "").Replace(" ", "").Replace("_", "").ToUpperInvariant();

        private static readonly Dictionary<string, string[]> Aliases = new Dictionary<string, string[]>
        {
            { "A0",     new[] { "A0", "ISOA0" } },
            { "A1",     new[] { "A1", "ISOA1" } },
            { "A2",     new[] { "A2", "ISOA2" } },
            { "A3",     new[] { "A3", "ISOA3" } },
            { "A4",     new[] { "A4", "ISOA4" } },
            { "ANSI A", new[] { "ANSIA", "ANSIALETTER" } },
            { "ANSI B", new[] { "ANSIB", "ANSIBLEDGER", "TABLOID", "LEDGER" } },
            { "ANSI C", new[] { "ANSIC" } },
            { "ANSI D", new[] { "ANSID" } },
            { "ANSI E", new[] { "ANSIE" } },
            { "ARCH A", new[] { "ARCHA", "ARCHITECTUREASHEET" } },
            { "ARCH B", new[] { "ARCHB", "ARCHITECTUREBSHEET" } },
            { "ARCH C", new[] { "ARCHC", "ARCHITECTURECSHEET" } },
            { "ARCH D", new[] { "ARCHD", "ARCHITECTUREDSHEET" } },
            { "ARCH E", new[] { "ARCHE", "ARCHITECTUREESHEET" } },
            { "ARCH E1",new[] { "ARCHE1","ARCHITECTUREE1SHEET" } }
        };

        public PaperSize Resolve(string formatName)
        {
            if (string.IsNullOrWhiteSpace(formatName)) return null;
            var targets = new List<string>();
            targets.Add(Norm(formatName));
            string[] alias;
            // Alias keys are looked up after trim and upper-case but before Norm, so "ansi b"
            // finds "ANSI B" while "ANSIB" only matches through the direct target.
            if (Aliases.TryGetValue(formatName.Trim().ToUpperInvariant(), out alias))
                targets.AddRange(alias.Select(Norm));
            // Alias lists repeat the normalized name, and Distinct removes the duplicates.
            targets = targets.Where(t => t.Length > 0).Distinct().ToList();

            // 1) точное совпадение имени
            foreach (var ps in _sizes)
                if (targets.Contains(Norm(ps.Name))) return ps;

            // 2) префикс с границей ("A2_Landscape" → A2, "ARCH C landscape" → ARCH C)
            foreach (var ps in _sizes)
            {
                string n = Norm(ps.Name);
                foreach (var t in targets)
                {
                    if (!n.StartsWith(t, StringComparison.Ordinal)) continue;
                    // The character after the prefix in the printer's own name must not be a
                    // letter or digit: "A2_Landscape" and "A2-Landscape" match A2, "A21" does not.
                    if (AtBoundary(ps.Name, t.Length)) return ps;
                }
            }
            return null;
        }

        /// <summary>
        /// Whether the name ends, or goes on with a separator, after its first count characters
        /// that Norm keeps.
        /// </summary>
        private static bool AtBoundary(string name, int count)
        {
            int i = 0;
            for (; i < name.Length && count > 0; i++)
                if (name[i] != ' ' && name[i] != '_') count--;
            return i == name.Length || !char.IsLetterOrDigit(name[i]);
        }

        /// <summary>Точное имя бумаги — для ручного задания.</summary>
        public PaperSize ByExactName(string name) => _sizes.FirstOrDefault(s => s.Name == name);
    }
}

/*
 * Supports checking model parameters against shared definitions with three pieces: a union-find
 * structure over integer indices, a per-parameter slot, and a by-name index of what the model
 * binds. The slot turns its definition, binding info and fit flags into a status word, a coarser
 * grouping and a hint text. Each of these checks its conditions in one fixed priority order: not
 * needed, absent, read-only, wrong fit, bound in groups, lossy fit. The index looks parameters up
 * by trimmed name and lists names sorted with the current culture, optionally filtered to those
 * whose fit check returns Ok.
 */
using System.Collections.Generic;
using System.Linq;
using AlraDex.Apartments.Models;

namespace ApartmentCalc
{
    /// <summary>
    /// Union-find over the indices 0..count-1.
    /// </summary>
    public sealed class DisjointSet
    {
        /// <summary>
        /// Each entry holds a parent index. An entry equal to its own index is a root, and that
        /// root identifies its set.
        /// </summary>
        private readonly int[] _parent;

        public DisjointSet(int count)
        {
            // A negative count is treated as zero. Every index starts as its own singleton set.
            _parent = new int[System.Math.Max(0, count)];
            for (int i = 0; i < _parent.Length; i++)
            {
                _parent[i] = i;
            }
        }

        public int Find(int index)
        {
            // Path halving: each visited node is repointed to its grandparent before stepping on.
            // For the chain 3→2→1→0, Find(3) sets parent[3]=1, moves to 1, sets parent[1]=0, moves
            // to 0 and returns 0.
            while (_parent[index] != index)
            {
                _parent[index] = _parent[_parent[index]];
                index = _parent[index];
            }
            return index;
        }

        public int Union(int first, int second)
        {
            int rootFirst = Find(first);
            int rootSecond = Find(second);
            if (rootFirst != rootSecond)
            {
                // There is no rank or size. The second root always goes under the first, so the
                // returned root is the first argument's root, even when both were already joined.
                _parent[rootSecond] = rootFirst;
            }
            return rootFirst;
        }
    }

    /// <summary>
    /// One parameter of the model checked against the shared parameter definitions.
    /// </summary>
    public class ProfileSlot
    {
        /// <summary>Definition of the parameter, or null when there is none.</summary>
        public global::ApartmentImport.ParamDefinition Definition { get; set; }
        public string Name { get; set; }
        public ParamSource Source { get; set; }

        public string AbsentProfileName { get; set; }
        /// <summary>Where the parameter is actually bound; null when it is not there at all.</summary>
        public global::ApartmentImport.RoomParamInfo Info { get; set; }

        public bool Present
        {
            // Presence depends only on whether binding info was found, not on the definition.
            get { return Info != null; }
        }

        /// <summary>Fixed parameter of Revit: can be neither added nor edited.</summary>
        public bool ReadOnly
        {
            get { return Info != null && Info.ReadOnly; }
        }

        /// <summary>The model needs none of this.</summary>
        public bool NotNeeded { get; set; }

        /// <summary>How the binding fits the project's requirements.</summary>
        public global::ApartmentImport.r Fit { get; set; }

        /// <summary>Which part of the fit does not match.</summary>
        public string FitNote { get; set; }

        /// <summary>Bound to groups rather than directly to the category.</summary>
        public bool SameInGroups { get; set; }

        public bool Ours { get; set; }

        /// <summary>The binding can be rebuilt.</summary>
        public bool CanRecreate { get; set; }

        /// <summary>Defined under the parameter's own name.</summary>
        public bool OwnName
        {
            // A null Name counts as empty. The trimmed name must match the definition name
            // exactly, with ordinal, case-sensitive comparison. A null definition makes this
            // false.
            get { return Definition != null && string.Equals((Name ?? string.Empty).Trim(), Definition.Name, System.StringComparison.Ordinal); }
        }

        /// <summary>The project needs it, and the model has none.</summary>
        public bool CountsAsMissing
        {
            get { return Definition != null && Definition.Required && !Present && !NotNeeded; }
        }

        /// <summary>Status word of the list.</summary>
        public string Status
        {
            get
            {
                // NotNeeded outranks every other state. An absent parameter gets one word when its
                // definition is missing or optional and another when it is required.
                if (NotNeeded)
                {
                    return LocalizedText.Messages.OZ();
                }
                if (!Present)
                {
                    if (Definition == null || !Definition.Required)
                    {
                        return LocalizedText.Messages.Oz();
                    }
                    return LocalizedText.Messages.oA();
                }
                if (ReadOnly)
                {
                    return LocalizedText.Messages.oa();
                }
                // A wrong fit outranks a group binding, which in turn outranks a lossy fit.
                if (Fit == global::ApartmentImport.r.Wrong)
                {
                    return LocalizedText.Messages.oB();
                }
                if (SameInGroups)
                {
                    return LocalizedText.Messages.ob();
                }
                if (Fit == global::ApartmentImport.r.Lossy)
                {
                    return LocalizedText.Messages.oC();
                }
                return LocalizedText.Messages.kz();
            }
        }

        /// <summary>
        /// Ready-made grouping of the status.
        /// </summary>
        public string StateKind
        {
            get
            {
                if (NotNeeded)
                {
                    return LocalizedText.Messages.oc();
                }
                if (!Present)
                {
                    return Definition != null && Definition.Required ? LocalizedText.Messages.od() : LocalizedText.Messages.oD();
                }
                // Read-only, wrong-fit and group-bound slots fall into one grouping. Lossy and
                // fully fitting slots share the last one.
                if (ReadOnly || Fit == global::ApartmentImport.r.Wrong || SameInGroups)
                {
                    return LocalizedText.Messages.oE();
                }
                return LocalizedText.Messages.oe();
            }
        }

        /// <summary>Additional hint to the user (tooltip or detail text).</summary>
        public string StatusHint
        {
            get
            {
                if (NotNeeded)
                {
                    return LocalizedText.Messages.oF();
                }
                if (!Present)
                {
                    // Because OwnName is false for a null definition, this branch also covers
                    // absent slots with no definition. The hint then carries an empty definition
                    // name.
                    if (!OwnName)
                    {
                        return LocalizedText.Messages.of() + Name + LocalizedText.Messages.oG() + (Definition != null ? Definition.Name : string.Empty) +
                               LocalizedText.Messages.FU();
                    }
                    if (Definition != null && Definition.Required)
                    {
                        return LocalizedText.Messages.og();
                    }
                    // Of the remaining absent, optional cases, only those whose definition group
                    // is PerLevel get the second hint.
                    if (Definition == null || Definition.Group != global::ApartmentImport.P.PerLevel)
                    {
                        return LocalizedText.Messages.oH();
                    }
                    return LocalizedText.Messages.oh();
                }
                if (ReadOnly)
                {
                    return LocalizedText.Messages.oI();
                }
                if (Fit == global::ApartmentImport.r.Wrong)
                {
                    return Sentence(FitNote) + LocalizedText.Messages.oi();
                }
                if (SameInGroups)
                {
                    // Among group-bound slots, a rebuildable binding gets its own hint. Otherwise
                    // the hint depends on Ours.
                    if (CanRecreate)
                    {
                        return LocalizedText.Messages.oJ();
                    }
                    return !Ours
                        ? LocalizedText.Messages.oj()
                        : LocalizedText.Messages.oK();
                }
                // The group text is built only when the binding info has a non-empty TypeLabel.
                // Otherwise it stays null.
                string group = Info == null || string.IsNullOrEmpty(Info.TypeLabel) ? null : LocalizedText.Messages.ok() + Info.TypeLabel + LocalizedText.Messages.aX();
                // This suffix is added only when the slot is defined under its own name but is not
                // Ours.
                string notOurs = OwnName && !Ours
                    ? LocalizedText.Messages.oL()
                    : string.Empty;
                if (Fit == global::ApartmentImport.r.Lossy)
                {
                    return Sentence(FitNote) + LocalizedText.Messages.aX() + (group != null ? LocalizedText.Messages.BA() + group : string.Empty) + notOurs;
                }
                // Without a type label, a fixed default text takes the group's place.
                return (group ?? LocalizedText.Messages.ol()) + notOurs;
            }
        }

        /// <summary>
        /// Capitalizes only the first character, using the current culture, and keeps the rest as
        /// it is. Null or empty text yields an empty string.
        /// </summary>
        private static string Sentence(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return string.Empty;
            }
            return char.ToUpper(text[0], System.Globalization.CultureInfo.CurrentCulture) +
                   text.Substring(1);
        }
    }

    /// <summary>
    /// The model's own map of its parameters, by name.
    /// </summary>
    public class InfoIndex
    {
        /// <summary>Everything bound in the model, by name.</summary>
        public Dictionary<string, global::ApartmentImport.RoomParamInfo> Infos { get; } =
            new Dictionary<string, global::ApartmentImport.RoomParamInfo>(System.StringComparer.CurrentCulture);

        public bool NoRooms { get; set; }

        public bool ApartmentRoomsInGroups { get; set; }

        public global::ApartmentImport.RoomParamInfo Lookup(string name)
        {
            global::ApartmentImport.RoomParamInfo info;
            // Null or whitespace-only names return null without a lookup. Other names are trimmed,
            // but the dictionary compares keys case-sensitively under the current culture, so case
            // must match.
            return string.IsNullOrWhiteSpace(name) || !Infos.TryGetValue(name.Trim(), out info) ? null : info;
        }

        /// <summary>Every parameter's name, alphabetically.</summary>
        public List<string> SortedNames()
        {
            // Sorts with the same current-culture comparer that the dictionary uses.
            return Infos.Keys.OrderBy(name => name, System.StringComparer.CurrentCulture).ToList();
        }

        /// <summary>
        /// Names of the editable, non-built-in parameters that fit the given kind, alphabetically.
        /// </summary>
        public List<string> NamesOfKind(global::ApartmentImport.ParamKind kind)
        {
            // Read-only and built-in parameters are dropped first. The fit check's out note is
            // discarded; only an Ok result keeps the name.
            return Infos.Values
                .Where(p => !p.ReadOnly && !p.BuiltIn && global::ApartmentImport.FitChecker.A(kind, p, out _) == global::ApartmentImport.r.Ok)
                .Select(p => p.Name)
                .OrderBy(name => name, System.StringComparer.CurrentCulture)
                .ToList();
        }
    }
}

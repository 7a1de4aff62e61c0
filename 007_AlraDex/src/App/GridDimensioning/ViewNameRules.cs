/*
 * Sorts Revit view type names into plan, cut and draft groups held as StringTable-built arrays,
 * and decides whether a view type suits a PlanViewMode. MatchesViewKind widens the accepted groups
 * from Plan through Grids and Spots to Edit. BuildMismatchMessage uses that check, returning null
 * for a matching view and otherwise a mode-specific message that quotes the view name and its
 * translated type from TranslateName. Every comparison is ordinal, and a null type name is treated
 * as an empty string.
 */
using System;
using System.Linq;
using Autodesk.Revit.DB;
using Resources;
using PlanViewMode = PlanDimensions.ToolScope;

namespace App.GridDimensioning
{
    public static class ViewNameRules
    {
        /// <summary>
        /// Four names accepted as plans; the arrays are filled once when the type is first used.
        /// </summary>
        private static readonly String[] Plans =
        {
            StringTable.GetString320(), StringTable.GetString323(), StringTable.GetString325(), StringTable.GetString326()
        };
        private static readonly String[] Cuts =
        {
            StringTable.GetString328(), StringTable.GetString321(), StringTable.GetString329()
        };
        private static readonly String[] Drafts =
        {
            StringTable.GetString333(), StringTable.GetString331()
        };

        #region Classify + view-type guard
        // True when viewType is a plan
        public static Boolean IsPlanName(String viewType)
        {
            // Ordinal, so case and spelling must match a table entry exactly.
            return Plans.Contains(viewType ?? string.Empty, StringComparer.Ordinal);
        }
        public static bool MatchesViewKind(PlanViewMode mode, String viewType)
        {
            String name = viewType ?? string.Empty;
            // The modes nest: a name from Cuts passes Grids and Spots but not Plan, and a name
            // from Drafts passes only Edit. Any mode not listed matches nothing.
            switch (mode)
            {
                case PlanViewMode.Plan:
                    return IsPlanName(name);
                case PlanViewMode.Grids:
                case PlanViewMode.Spots:
                    return IsPlanName(name) || Cuts.Contains(name, StringComparer.Ordinal);
                case PlanViewMode.Edit:
                    return IsPlanName(name) || Cuts.Contains(name, StringComparer.Ordinal) || Drafts.Contains(name, StringComparer.Ordinal);
                default:
                    return false;
            }
        }
        public static String BuildMismatchMessage(PlanViewMode mode, String viewType, String viewName)
        {
            // Null signals a suitable view, so callers can test for null before reporting
            // anything.
            if (MatchesViewKind(mode, viewType))
            {
                return null;
            }

            // The quoted part is shared by every mode; only the text placed around it changes
            // below.
            String quote = StringTable.GetString311() + (viewName ?? string.Empty) + StringTable.GetString312() + TranslateName(viewType) + StringTable.GetString60();
            // Grids and Spots share the same lead text and differ only in their endings; default
            // covers Edit and any other mode.
            switch (mode)
            {
                case PlanViewMode.Plan:
                    return StringTable.GetString313() + quote + StringTable.GetString314();
                case PlanViewMode.Grids:
                    return StringTable.GetString315() + quote + StringTable.GetString316();
                case PlanViewMode.Spots:
                    return StringTable.GetString315() + quote + StringTable.GetString317();
                default:
                    return StringTable.GetString318() + quote + StringTable.GetString319();
            }
        }
        /// <summary>
        /// Checks names in a fixed order and returns on the first match; string equality here is
        /// ordinal. It also maps names that belong to no group, so a mismatch message can still
        /// name those types. Three inputs share one output, and any other name gets a fallback.
        /// </summary>
        public static String TranslateName(String viewType)
        {
            String name = viewType ?? string.Empty;
            if (name == StringTable.GetString320())
            {
                return StringTable.GetString336();
            }
            if (name == StringTable.GetString321())
            {
                return StringTable.GetString341();
            }
            if (name == StringTable.GetString322())
            {
                return StringTable.GetString349();
            }
            if (name == StringTable.GetString323())
            {
                return StringTable.GetString337();
            }
            if (name == StringTable.GetString324())
            {
                return StringTable.GetString348();
            }
            if (name == StringTable.GetString326())
            {
                return StringTable.GetString339();
            }
            if (name == StringTable.GetString327())
            {
                return StringTable.GetString345();
            }
            if (name == StringTable.GetString329())
            {
                return StringTable.GetString342();
            }
            if (name == StringTable.GetString330())
            {
                return StringTable.GetString343();
            }
            if (name == StringTable.GetString331())
            {
                return StringTable.GetString347();
            }
            if (name == StringTable.GetString332())
            {
                return StringTable.GetString344();
            }
            if (name == StringTable.GetString333())
            {
                return StringTable.GetString346();
            }
            if (name == StringTable.GetString325())
            {
                return StringTable.GetString338();
            }
            if (name == StringTable.GetString328())
            {
                return StringTable.GetString340();
            }
            if (name == StringTable.GetString334())
            {
                return StringTable.GetString345();
            }
            if (name == StringTable.GetString335())
            {
                return StringTable.GetString345();
            }
            // Reached for null, empty or unlisted type names.
            return StringTable.GetString350();
        }

        #endregion
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using AlraDex.Apartments.Models;

namespace AlraDex.Apartments.Services
{
    /// <summary>
    /// Evaluates the project-wide room filter (<see cref="ApartmentsSettings.RoomFilter"/>)
    /// against a room. Parameters resolve against the ROOM element itself,
    /// and an unresolvable one reads as no value.
    /// </summary>
    public static class RoomFilterService
    {
        /// <summary>True when the room passes the filter: every usable rule
        /// matches, or — in "любое" mode — at least one. No usable rule means
        /// nothing to filter by, and every room passes.</summary>
        public static bool Matches(Room room, IList<RoomFilterRule> rules, bool any)
        {
            if (room == null) return false;
            List<RoomFilterRule> usable = Usable(rules);
            // An empty usable list passes every room in both any and all mode.
            if (usable.Count == 0) return true;

            return any
                ? usable.Any(rule => Matches((Element)room, rule))
                : usable.All(rule => Matches((Element)room, rule));
        }

        /// <summary>True when the element (a Room normally, but any
        /// element — the parameter resolves against the element itself)
        /// satisfies the rule. Unresolvable parameter reads as no value.</summary>
        public static bool Matches(Element element, RoomFilterRule rule)
        {
            if (element == null || rule == null) return false;
            Parameter parameter = null;
            // A failed or empty lookup leaves parameter null, which FilterText receives as a null
            // value.
            try { parameter = element.LookupParameter((rule.ParameterName ?? string.Empty).Trim()); }
            catch { }
            return FilterText.Test(rule.Op, Display(parameter), rule.Value);
        }

        /// <summary>True when the filter is enabled and has at least one
        /// usable rule — the only case where passing it means anything.</summary>
        public static bool IsActive(ApartmentsSettings settings)
        {
            return settings != null && settings.RoomFilterEnabled
                && Usable(settings.RoomFilter).Count > 0;
        }

        /// <summary>A predicate over the usable rules, or null when the
        /// filter is off. The usable rules are taken into a new list.</summary>
        public static Func<Room, bool> Predicate(ApartmentsSettings settings)
        {
            if (!IsActive(settings)) return null;
            List<RoomFilterRule> rules = Usable(settings.RoomFilter);
            bool any = settings.RoomFilterAny;
            // The closure holds the settings' rule objects themselves, so editing a rule later
            // changes this predicate's results; Snapshot avoids this.
            return room => room != null && (any
                ? rules.Any(rule => Matches(room, rule))
                : rules.All(rule => Matches(room, rule)));
        }

        /// <summary>The same predicate over detached copies of its rules,
        /// so a later edit of the settings' rules does not change it.</summary>
        public static Func<Room, bool> Snapshot(ApartmentsSettings settings)
        {
            if (!IsActive(settings)) return null;
            List<RoomFilterRule> rules = Usable(settings.RoomFilter)
                .Select(r => new RoomFilterRule
                {
                    ParameterName = r.ParameterName,
                    Op = r.Op,
                    Value = r.Value
                }).ToList();
            bool any = settings.RoomFilterAny;
            return room => room != null && (any
                ? rules.Any(rule => Matches(room, rule))
                : rules.All(rule => Matches(room, rule)));
        }

        /// <summary>Rules worth evaluating: a parameter and — for the
        /// operators that take one — a value.</summary>
        public static List<RoomFilterRule> Usable(IEnumerable<RoomFilterRule> rules)
        {
            if (rules == null) return new List<RoomFilterRule>();
            return rules.Where(r => r != null
                && !string.IsNullOrWhiteSpace(r.ParameterName)
                && (!NeedsValue(r.Op) || !string.IsNullOrWhiteSpace(r.Value)))
                .ToList();
        }

        /// <summary>Empty/NotEmpty ignore the value entirely.</summary>
        public static bool NeedsValue(FilterOp op)
        {
            return op != FilterOp.Empty && op != FilterOp.NotEmpty;
        }

        /// <summary>The operator's Russian name.</summary>
        public static string Title(FilterOp op)
        {
            switch (op)
            {
                case FilterOp.NotEqual: return "не равно";
                case FilterOp.Contains: return "содержит";
                case FilterOp.NotContains: return "не содержит";
                case FilterOp.StartsWith: return "начинается с";
                case FilterOp.Empty: return "пусто";
                case FilterOp.NotEmpty: return "не пусто";
                case FilterOp.Greater: return "больше";
                case FilterOp.Less: return "меньше";
                // Equal and any value not listed here share the default title.
                default: return "равно";
            }
        }

        /// <summary>Every operator for the dialog's combo, in display order.</summary>
        public static IEnumerable<FilterOp> AllOps
        {
            get
            {
                return new[]
                {
                    FilterOp.Equal, FilterOp.NotEqual, FilterOp.Contains,
                    FilterOp.NotContains, FilterOp.StartsWith, FilterOp.Empty,
                    FilterOp.NotEmpty, FilterOp.Greater, FilterOp.Less
                };
            }
        }

        // The parameter's display value: a String parameter's RAW text (what
        // the user sees in the project), anything else as Revit formats it.
        // Unresolvable or valueless reads as no value.
        private static string Display(Parameter parameter)
        {
            if (parameter == null) return null;
            try
            {
                if (parameter.StorageType == StorageType.String)
                    return parameter.AsString();
                return parameter.HasValue ? parameter.AsValueString() : null;
            }
            catch { return null; }
        }

    }
}

/*
 * Converts a finish rule, or a room transfer pair, into one delimited string for a parameter and
 * back again. A rule is written as ten positional fields: the key, the four types, the base
 * height, the first wall layer's bounds, then the extra wall layers and the extra floor layers as
 * nested lists. Reading is lenient: missing trailing fields fall back to defaults. Input with
 * fewer than five fields yields null.
 */
using Lookup;
using App.WallCutting;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Planning
{
    /// <summary>Правило отделки и пара перехода — в строку параметра и обратно.</summary>
    public static class TypeSpecCodec
    {
        public static string Serialize(RoomTypeRule rule)
        {
            WallLayer first = rule.WallLayers[0];
            var parts = new List<string>
            {
                rule.Key ?? string.Empty, rule.WallType ?? string.Empty, rule.FloorType ?? string.Empty,
                rule.CeilingType ?? string.Empty, rule.BaseType ?? string.Empty, FormatMm(rule.BaseHeightMm),
                FormatMm(first.FromMm), FormatMm(first.ToMm),
                string.Join(StringTable.GetString573(), rule.WallLayers.Skip(1).Select(layer => (layer.Type ?? string.Empty) + StringTable.GetString625() + FormatMm(layer.FromMm) + StringTable.GetString625() + FormatMm(layer.ToMm))),
                string.Join(StringTable.GetString573(), rule.FloorLayers.Skip(1))
            };
            return string.Join(StringTable.GetString556(), parts);
        }
        public static RoomTypeRule Deserialize(string text)
        {
            if (text == null) return null;
            string[] parts = text.Split('|');
            if (parts.Length < 5) return null;
            var rule = new RoomTypeRule { Key = parts[0], WallType = parts[1], FloorType = parts[2], CeilingType = parts[3], BaseType = parts[4],
                BaseHeightMm = parts.Length > 5 && NumberParser.TryParseNumber(parts[5], out double height) && height > 0 ? height : 80 };
            // The first layer's bounds are read only when both fields exist; with exactly seven
            // fields, the lower bound alone is ignored.
            if (parts.Length > 7) { rule.WallLayers[0].FromMm = ParseMm(parts[6]); rule.WallLayers[0].ToMm = ParseMm(parts[7]); }
            // Extra layers are appended after the first one. A layer that has only a type gets
            // bounds of 0, and empty list entries are skipped.
            if (parts.Length > 8) foreach (string layerText in parts[8].Split(';', StringSplitOptions.RemoveEmptyEntries)) { string[] fields = layerText.Split('~'); rule.WallLayers.Add(new WallLayer { Type = fields[0], FromMm = fields.Length > 1 ? ParseMm(fields[1]) : 0, ToMm = fields.Length > 2 ? ParseMm(fields[2]) : 0 }); }
            if (parts.Length > 9) foreach (string floor in parts[9].Split(';', StringSplitOptions.RemoveEmptyEntries)) { rule.FloorLayers.Add(floor); }
            return rule;
        }
        /// <summary>Пара перехода в строку.</summary>
        public static string SerializeTransfer(RoomTarget transfer)
        {
            return (transfer.Room ?? string.Empty) + StringTable.GetString556() + (transfer.Target ?? string.Empty);
        }
        /// <summary>Разбор пары перехода; неполная пара — null.</summary>
        public static RoomTarget DeserializeTransfer(string text)
        {
            if (text == null) return null;
            string[] parts = text.Split('|');
            if (parts.Length != 2) return null;
            var transfer = new RoomTarget { Room = parts[0], Target = parts[1] };
            // Exactly two fields are required, and a pair with either side blank returns null.
            return transfer.IsComplete ? transfer : null;
        }
        /// <summary>
        /// Zero or negative values become an empty field, which ParseMm turns back into 0. Positive
        /// values use the invariant culture, so the decimal mark does not depend on the user's
        /// settings.
        /// </summary>
        private static string FormatMm(double value) { return value > 0 ? value.ToString(StringTable.GetNumberFormat(), CultureInfo.InvariantCulture) : string.Empty; }
        private static double ParseMm(string text) { return NumberParser.TryParseNumber(text, out double value) && value > 0 ? value : 0; }
    }
}

// Stand-in for Revit's API: a plain in-memory model, not Revit.
// Host-side set-up: `doc.GetUnits().SetFormatOptions(spec, new FormatOptions(unit))` gives a spec its display unit.
using System.Collections.Generic;
using System.Globalization;

namespace Autodesk.Revit.DB
{
    public partial class Document
    {
        private readonly Units _units = new Units();

        public Units GetUnits() => _units;
    }

    public enum DigitGroupingSymbol
    {
        Dot,
        Comma,
    }

    /// <summary>The display unit of each spec.</summary>
    public class Units
    {
        /// <summary>The symbol between groups of thousands; host-side set-up may change it.</summary>
        public DigitGroupingSymbol DigitGroupingSymbol { get; set; } = DigitGroupingSymbol.Comma;

        private readonly Dictionary<ForgeTypeId, FormatOptions> _options = new Dictionary<ForgeTypeId, FormatOptions>();

        public void SetFormatOptions(ForgeTypeId specTypeId, FormatOptions options) => _options[specTypeId] = options;

        internal FormatOptions Of(ForgeTypeId specTypeId) => _options.TryGetValue(specTypeId, out FormatOptions options) ? options : null;
    }

    public class FormatOptions
    {
        public FormatOptions(ForgeTypeId unitTypeId)
        {
            UnitTypeId = unitTypeId;
        }

        internal ForgeTypeId UnitTypeId { get; }
    }

    public static class UnitFormatUtils
    {
        /// <summary>The value, in internal units, as a number in the spec's display unit (up to three decimals, no symbol).</summary>
        public static string Format(Units units, ForgeTypeId specTypeId, double value, bool forEditing)
        {
            if (!UnitUtils.IsMeasurableSpec(specTypeId))
            {
                throw new Autodesk.Revit.Exceptions.ArgumentException("The spec is not measurable.");
            }

            FormatOptions options = units.Of(specTypeId);
            double shown = options == null ? value : UnitUtils.ConvertFromInternalUnits(value, options.UnitTypeId);
            return shown.ToString("0.###", CultureInfo.CurrentCulture);
        }
    }
}

// Stand-in for Revit's API: a plain in-memory model, not Revit.
// The ids are the stand-in's own: measurable specs (those with units) start "autodesk.spec.aec:",
// all others (text, yes/no, integers, references) don't.
using System;

namespace Autodesk.Revit.DB
{
    /// <summary>A named type id (spec, unit, group); compared by its text.</summary>
    public class ForgeTypeId : IEquatable<ForgeTypeId>
    {
        public ForgeTypeId()
            : this(string.Empty)
        {
        }

        public ForgeTypeId(string typeId)
        {
            TypeId = typeId ?? string.Empty;
        }

        public string TypeId { get; }

        public bool Empty() => TypeId.Length == 0;

        public bool Equals(ForgeTypeId other) => other is object && other.TypeId == TypeId;

        public override bool Equals(object obj) => Equals(obj as ForgeTypeId);

        public override int GetHashCode() => TypeId.GetHashCode();

        public override string ToString() => TypeId;

        public static bool operator ==(ForgeTypeId a, ForgeTypeId b) => a is null ? b is null : a.Equals(b);

        public static bool operator !=(ForgeTypeId a, ForgeTypeId b) => !(a == b);
    }

    public static class SpecTypeId
    {
        public static ForgeTypeId Area { get; } = new ForgeTypeId("autodesk.spec.aec:area-2.0.0");

        public static ForgeTypeId Currency { get; } = new ForgeTypeId("autodesk.spec.aec:currency-2.0.0");

        public static ForgeTypeId Number { get; } = new ForgeTypeId("autodesk.spec.aec:number-2.0.0");

        public static class String
        {
            public static ForgeTypeId Text { get; } = new ForgeTypeId("autodesk.spec:spec.string-2.0.0");

            public static ForgeTypeId MultilineText { get; } = new ForgeTypeId("autodesk.spec.string:multilineText-2.0.0");

            public static ForgeTypeId Url { get; } = new ForgeTypeId("autodesk.spec.string:url-2.0.0");
        }

        public static class Boolean
        {
            public static ForgeTypeId YesNo { get; } = new ForgeTypeId("autodesk.spec:spec.bool-1.0.0");
        }

        public static class Int
        {
            public static ForgeTypeId Integer { get; } = new ForgeTypeId("autodesk.spec:spec.int64-2.0.0");

            public static ForgeTypeId NumberOfPoles { get; } = new ForgeTypeId("autodesk.spec.aec.electrical:numberOfPoles-2.0.0");
        }

        public static class Reference
        {
            public static ForgeTypeId Image { get; } = new ForgeTypeId("autodesk.spec.reference:image-1.0.0");

            public static ForgeTypeId LoadClassification { get; } = new ForgeTypeId("autodesk.spec.reference:loadClassification-1.0.0");

            public static ForgeTypeId Material { get; } = new ForgeTypeId("autodesk.spec.reference:material-1.0.0");
        }
    }

    public static class UnitTypeId
    {
        public static ForgeTypeId Millimeters { get; } = new ForgeTypeId("autodesk.unit.unit:millimeters-1.0.1");
    }

    /// <summary>Unit conversion; the internal unit of length is the foot.</summary>
    public static class UnitUtils
    {
        public static double ConvertToInternalUnits(double value, ForgeTypeId unitTypeId) => value / FeetPer(unitTypeId);

        public static double ConvertFromInternalUnits(double value, ForgeTypeId unitTypeId) => value * FeetPer(unitTypeId);

        public static bool IsMeasurableSpec(ForgeTypeId specTypeId)
        {
            if (specTypeId == null || !specTypeId.TypeId.StartsWith("autodesk.spec", StringComparison.Ordinal))
            {
                throw new Autodesk.Revit.Exceptions.ArgumentException("The id is not a spec.");
            }

            return specTypeId.TypeId.StartsWith("autodesk.spec.aec:", StringComparison.Ordinal);
        }

        // How many of the unit make one foot.
        private static double FeetPer(ForgeTypeId unit)
        {
            if (unit == UnitTypeId.Millimeters)
            {
                return 304.8;
            }

            throw new Autodesk.Revit.Exceptions.ArgumentException("The unit " + unit + " is not known here.");
        }
    }

    public static class LabelUtils
    {
        /// <summary>A built-in parameter's name: here, its enum name.</summary>
        public static string GetLabelFor(BuiltInParameter builtInParameter) => builtInParameter.ToString();

        /// <summary>The spec's name: the part of its id between the colon and the version.</summary>
        public static string GetLabelForSpec(ForgeTypeId specTypeId)
        {
            string id = specTypeId.TypeId;
            int start = id.IndexOf(':') + 1;
            int end = id.LastIndexOf('-');
            return end > start ? id.Substring(start, end - start) : id.Substring(start);
        }
    }
}

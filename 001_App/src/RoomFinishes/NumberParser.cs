/*
 * Parses user-typed numbers that may use a comma as the decimal separator, always under the
 * invariant culture, and rejects NaN and infinities. The other methods build on TryParseNumber:
 * one returns a fallback, one validates a named field and treats blank input as the fallback, and
 * one re-emits the number in a fixed format.
 */
using System;
using System.Globalization;

namespace RoomFinishes
{
    public static class NumberParser
    {
        public static bool TryParseNumber( string text, out double value )
        {
            value = 0;

            if ( text == null )
            {
                return false;
            }

            // Every comma becomes a point, so "2,5" parses as 2.5. A comma used as a thousands
            // separator fails: "1,234.5" becomes "1.234.5".
            var normalized = text.Trim().Replace( ',', '.' );

            if ( normalized.Length == 0 )
            {
                return false;
            }

            return double.TryParse(
                       normalized,
                       NumberStyles.Float,
                       CultureInfo.InvariantCulture,
                       out value ) &&
                   !double.IsNaN( value ) &&
                   !double.IsInfinity( value );
        }

        public static double ParseOrDefault( string text, double fallback )
        {
            return TryParseNumber( text, out var value ) ? value : fallback;
        }

        public static bool TryParseField( string text, string fieldName, double fallback, out double value, out string error )
        {
            error = null;

            // Blank or whitespace input is not an error; it succeeds with the fallback.
            if ( string.IsNullOrWhiteSpace( text ) )
            {
                value = fallback;

                return true;
            }

            if ( TryParseNumber( text, out value ) )
            {
                return true;
            }

            // On failure, value stays at 0 from TryParseNumber, and the message embeds the field
            // name and the trimmed input.
            error = Resources.StringTable.GetString283() + fieldName + Resources.StringTable.GetString284() + text.Trim() + Resources.StringTable.GetString285();

            return false;
        }

        public static string NormalizeNumber( string text )
        {
            if ( string.IsNullOrWhiteSpace( text ) )
            {
                return string.Empty;
            }

            // Blank input gives an empty string and unparsable input gives null, so callers can
            // tell the two cases apart.
            return TryParseNumber( text, out var value ) ? value.ToString( Resources.StringTable.GetString286(), CultureInfo.InvariantCulture ) : null;
        }
    }
}

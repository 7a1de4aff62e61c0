/*
 * Orders report records by level elevation, then level name, then room number. Room numbers are
 * ranked by their leading digits before a culture-aware text comparison.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RoomFinishes
{
    public static class RoomSorter
    {
        public sealed class NaturalComparer : IComparer<string>
        {
            public static readonly NaturalComparer Instance = new NaturalComparer();

            /// <summary>
            /// Compares the numeric value of the leading digits first, so "2" &lt; "10" &lt; "10A"
            /// &lt; "B1". Equal leading numbers, including none, fall back to a current-culture
            /// text compare.
            /// </summary>
            public int Compare( string x, string y )
            {
                var left = LeadingNumber( x );
                var right = LeadingNumber( y );

                if ( left != right )
                {
                    return left.CompareTo( right );
                }

                return string.Compare( x ?? string.Empty, y ?? string.Empty, StringComparison.CurrentCulture );
            }

            private static long LeadingNumber( string text )
            {
                if ( string.IsNullOrEmpty( text ) )
                {
                    return long.MaxValue;
                }

                var length = 0;

                while ( length < text.Length && char.IsDigit( text[ length ] ) )
                {
                    length++;
                }

                // Null, empty, digit-less, or too-long digit prefixes all rank as long.MaxValue,
                // after every numbered entry.
                return length > 0 && long.TryParse( text.Substring( 0, length ), out var number ) ? number : long.MaxValue;
            }
        }

        public static List<NullableSlot> SortRooms( IEnumerable<NullableSlot> rooms )
        {
            // OrderBy is stable, so records equal on all three keys keep their input order.
            return ( rooms ?? Enumerable.Empty<NullableSlot>() )
                     .OrderBy( o => o.LevelElevation )
                     .ThenBy( o => o.Level ?? string.Empty, StringComparer.CurrentCulture )
                     .ThenBy( o => o.Number, NaturalComparer.Instance )
                     .ToList();
        }
    }
}

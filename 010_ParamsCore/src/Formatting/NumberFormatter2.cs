/*
 * Wraps current-culture integers in cached resource text pieces, returning null whenever the first
 * number is not positive, and defines an immutable point that carries a floor value and a name.
 */
using System.Globalization;

namespace Formatting {
    public static class NumberFormatter2 {
        /// <summary>
        /// Zero and negative inputs give null rather than text, so WrapNumber(0) is null while
        /// WrapNumber(5) puts "5" between the two pieces.
        /// </summary>
        public static string WrapNumber( int n ) {
            if ( n > 0 )
                return App.Strings.ResourceStrings.GetCachedString107() + FormatNumber( n ) + App.Strings.ResourceStrings.GetCachedString68();
            return null;
        }

        public static string WrapRange( int n, int o ) {
            // Only n is checked, so o is formatted even when it is zero or negative. The start
            // uses the same opening piece as WrapNumber, and the closing piece appears only at the end.
            if ( n > 0 )
                return App.Strings.ResourceStrings.GetCachedString107() + FormatNumber( n ) + App.Strings.ResourceStrings.GetCachedString108() + FormatNumber( o ) + App.Strings.ResourceStrings.GetCachedString68();
            return null;
        }

        /// <summary>
        /// Unlike WrapRange, this uses its own opening and middle pieces but shares the same
        /// closing piece.
        /// </summary>
        public static string WrapPair( int n, int o ) {
            if ( n > 0 )
                return App.Strings.ResourceStrings.GetCachedString109() + FormatNumber( n ) + App.Strings.ResourceStrings.GetCachedString110() + FormatNumber( o ) + App.Strings.ResourceStrings.GetCachedString68();
            return null;
        }

        /// <summary>
        /// The lambda ignores its first argument and wraps only the second.
        /// </summary>
        public static Z<long> CreateLongCache() => new Z<long>( ( n, o ) => WrapNumber( o ), z.a, null );

        /// <summary>
        /// Output follows the current thread's culture.
        /// </summary>
        private static string FormatNumber( int n ) => n.ToString( CultureInfo.CurrentCulture );
    }
}



namespace Formatting {
    /// <summary>
    /// Constructor arguments map in order to X, Y, Z, Floor and Name, and none can change
    /// afterwards.
    /// </summary>
    public struct Point3D {
        public Point3D( double n, double o, double p, double q, string r ) {
            X = n;
            Y = o;
            Z = p;
            Floor = q;
            Name = r;
        }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public double Floor { get; }
        public string Name { get; }
    }
}

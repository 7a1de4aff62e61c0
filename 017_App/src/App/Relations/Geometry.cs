/*
 * Compares the placement, shape and connection data of elements between two versions.
 * CoordinateFrame stores an origin and three basis vectors, writes them as twelve
 * invariant-culture numbers, reads them back, and maps local points into its space. ShapeComparer
 * lists the kinds of difference between two ElementSignatures and tests whether two frames agree
 * within fixed tolerances. It also classifies how a set of source keys relates to the key groups
 * found for it, and picks the dominant group among a list of vectors. The distance checks share
 * PlaceToleranceFeet and the angle checks share TurnTolerance.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using App.Model;
using Strings;

namespace App.Relations
{
    //A point and three basis vectors, kept as text of twelve numbers.
    public sealed class CoordinateFrame
    {
        public Vector3 Origin;
        public Vector3 BasisX = new Vector3(1.0, 0.0, 0.0);
        public Vector3 BasisY = new Vector3(0.0, 1.0, 0.0);
        public Vector3 BasisZ = Vector3.AxisZ;

        public string ToText()
        {
            var values = new[]
            {
                Origin.X, Origin.Y, Origin.Z,
                BasisX.X, BasisX.Y, BasisX.Z,
                BasisY.X, BasisY.Y, BasisY.Z,
                BasisZ.X, BasisZ.Y, BasisZ.Z,
            };
            // Each value uses a format from the string table and the invariant culture, so the
            // text does not depend on the user's locale.
            return string.Join(StringTable.GetString581(),
                values.Select(x => x.ToString(StringTable.GetCachedString947(), CultureInfo.InvariantCulture)));
        }

        //Null when the text is empty, has not twelve parts or holds a bad number.
        public static CoordinateFrame Parse(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return null;
            }
            // Empty parts are kept, so a trailing separator gives thirteen parts and the text is
            // rejected.
            var parts = text.Split(';', StringSplitOptions.None);
            if (parts.Length != 12)
            {
                return null;
            }
            var values = new double[12];
            for (var i = 0; i < 12; i++)
            {
                // TryParse accepts NaN and infinity words in the invariant culture, hence the
                // extra checks; any one bad part rejects the whole frame.
                if (!double.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out values[i])
                    || double.IsNaN(values[i]) || double.IsInfinity(values[i]))
                {
                    return null;
                }
            }
            return new CoordinateFrame
            {
                Origin = new Vector3(values[0], values[1], values[2]),
                BasisX = new Vector3(values[3], values[4], values[5]),
                BasisY = new Vector3(values[6], values[7], values[8]),
                BasisZ = new Vector3(values[9], values[10], values[11]),
            };
        }

        public Vector3 Transform(Vector3 point)
        {
            // Local coordinates weight the basis vectors: origin (10,0,0), BasisX (0,1,0) and
            // point (2,0,0) give (10,2,0).
            return Origin + BasisX * point.X + BasisY * point.Y + BasisZ * point.Z;
        }
    }

    //The shape and the connection of one element, as two versions are compared.
    public sealed class ElementSignature
    {
        public OrientedBox Shape;
        public string From = string.Empty;
        public string To = string.Empty;
        public string Route = string.Empty;
    }

    public static class ShapeComparer
    {
        public const string CompositionReason = "состав";
        /// <summary>
        /// Half of PlaceToleranceFeet.
        /// </summary>
        public const double SizeToleranceFeet = 0.0016404199475065617;
        public const double PlaceToleranceFeet = 0.0032808398950131233;
        /// <summary>
        /// Compared with one minus the cosine between unit axes; 4e-07 allows about 0.0009 radians,
        /// roughly 0.05 degrees.
        /// </summary>
        public const double TurnTolerance = 4e-07;

        //The differences between two signatures: size, place, turn, ends, route.
        public static List<string> CompareSpecs(ElementSignature first, ElementSignature second)
        {
            var problems = new List<string>();
            // A missing signature gives no differences rather than an error.
            if (first == null || second == null)
            {
                return problems;
            }
            var firstShape = first.Shape;
            var secondShape = second.Shape;
            // Shape checks run only when both shapes exist; the end and route checks below still
            // run.
            if (firstShape != null && secondShape != null)
            {
                // Each axis size is compared on its own, so one axis off by more than the
                // tolerance is enough.
                if (Math.Abs(firstShape.SizeX - secondShape.SizeX) > SizeToleranceFeet
                    || Math.Abs(firstShape.SizeY - secondShape.SizeY) > SizeToleranceFeet
                    || Math.Abs(firstShape.SizeZ - secondShape.SizeZ) > SizeToleranceFeet)
                {
                    problems.Add(StringTable.GetString576());
                }
                if ((firstShape.Center - secondShape.Center).Length > PlaceToleranceFeet)
                {
                    problems.Add(StringTable.GetString577());
                }
                // The absolute dot product treats an axis turned by 180 degrees as the same; only
                // AxisX is checked.
                if (1.0 - Math.Abs(Vector3.Dot(firstShape.AxisX.Normalized(), secondShape.AxisX.Normalized())) > TurnTolerance)
                {
                    problems.Add(StringTable.GetString578());
                }
            }
            // A change at either end yields a single entry.
            if (!SameText(first.From, second.From) || !SameText(first.To, second.To))
            {
                problems.Add(StringTable.GetString579());
            }
            if (!SameText(first.Route, second.Route))
            {
                problems.Add(StringTable.GetString580());
            }
            return problems;
        }

        public static string JoinProblems(IList<string> problems)
        {
            if (problems != null)
            {
                return string.Join(StringTable.GetString28(), problems);
            }
            return string.Empty;
        }

        //True when both sets hold the same keys and are not empty.
        public static bool SetsEqual(IEnumerable<string> first, IEnumerable<string> second)
        {
            // Duplicates collapse and null counts as empty; two empty inputs give false.
            var firstSet = new HashSet<string>(first ?? Enumerable.Empty<string>(), StringComparer.Ordinal);
            var secondSet = new HashSet<string>(second ?? Enumerable.Empty<string>(), StringComparer.Ordinal);
            return firstSet.Count > 0 && firstSet.SetEquals(secondSet);
        }

        private static bool SameText(string first, string second)
        {
            // Null equals empty and surrounding spaces are ignored; case is ignored by the current
            // culture's rules.
            return string.Equals((first ?? string.Empty).Trim(), (second ?? string.Empty).Trim(),
                StringComparison.CurrentCultureIgnoreCase);
        }

        //How the source keys relate to the key groups found for them.
        public static ConnectionKind ClassifyGroup(IEnumerable<string> source, IList<IEnumerable<string>> groups)
        {
            var sourceSet = new HashSet<string>(source ?? Enumerable.Empty<string>(), StringComparer.Ordinal);
            // No source keys or no groups gives New.
            if (groups == null || groups.Count == 0 || sourceSet.Count == 0)
            {
                return ConnectionKind.New;
            }
            var sets = groups
                .Select(x => new HashSet<string>(x ?? Enumerable.Empty<string>(), StringComparer.Ordinal))
                .ToList();
            // Example with source {a,b}: one group {a,b} is Same, one group {a,b,c} is LocalMerge,
            // groups {a} and {b} are Composition, and a group {a,c} is Tangled.
            if (sets.Count == 1)
            {
                if (sets[0].SetEquals(sourceSet))
                {
                    return ConnectionKind.Same;
                }
                if (sets[0].IsProperSupersetOf(sourceSet))
                {
                    return ConnectionKind.LocalMerge;
                }
            }
            // A single group that is a proper subset of the source also ends here as Composition;
            // any empty or null group makes the result Tangled.
            if (sets.All(x => x.Count > 0 && x.IsSubsetOf(sourceSet)))
            {
                return ConnectionKind.Composition;
            }
            return ConnectionKind.Tangled;
        }

        //True when either frame is missing or both lie within the tolerances.
        public static bool SamePlacement(CoordinateFrame first, CoordinateFrame second)
        {
            if (first == null || second == null)
            {
                return true;
            }
            if ((first.Origin - second.Origin).Length > PlaceToleranceFeet)
            {
                return false;
            }
            // Unlike CompareSpecs no absolute value is taken here, so a reversed basis vector
            // gives 1 - (-1) = 2 and fails.
            return 1.0 - Vector3.Dot(first.BasisX.Normalized(), second.BasisX.Normalized()) <= TurnTolerance
                && 1.0 - Vector3.Dot(first.BasisY.Normalized(), second.BasisY.Normalized()) <= TurnTolerance
                && 1.0 - Vector3.Dot(first.BasisZ.Normalized(), second.BasisZ.Normalized()) <= TurnTolerance;
        }

        //The indices of the largest group of nearly equal non-zero vectors;
        //empty unless it holds at least two and at least half of them.
        public static List<int> FindMajorityCluster(IList<Vector3> vectors)
        {
            var best = new List<int>();
            if (vectors == null || vectors.Count < 2)
            {
                return best;
            }
            for (var i = 0; i < vectors.Count; i++)
            {
                // Near-zero vectors are not used as seeds, but can still fall inside another
                // seed's cluster.
                if (vectors[i].Length <= PlaceToleranceFeet)
                {
                    continue;
                }
                var cluster = new List<int>();
                // Members are measured against the seed only, so a cluster can span up to twice
                // the tolerance; the seed counts itself, and indices come out in ascending order.
                for (var k = 0; k < vectors.Count; k++)
                {
                    if ((vectors[k] - vectors[i]).Length <= PlaceToleranceFeet)
                    {
                        cluster.Add(k);
                    }
                }
                // Strict comparison keeps the earliest seed on ties.
                if (cluster.Count > best.Count)
                {
                    best = cluster;
                }
            }
            // With five vectors a cluster of three passes (6 ≥ 5) and one of two fails (4 < 5);
            // with four vectors two is enough.
            if (best.Count < 2 || best.Count * 2 < vectors.Count)
            {
                return new List<int>();
            }
            return best;
        }
    }
}

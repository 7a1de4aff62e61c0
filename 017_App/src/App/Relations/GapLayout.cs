/*
 * Parses and snaps a merge gap in millimetres, then turns it into drawing geometry for a
 * three-cube scheme. That geometry covers halo size and position at PxPerMm, which cubes are
 * marked, the merge bar width and a caption. SetGap is the only mutator. It raises one
 * PropertyChanged with an empty name, so every derived property is re-read together.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using AlraDex.Core.Views;
using Strings;

namespace App.Relations {
    public sealed class GapLayout : INotifyPropertyChanged {
        /// <summary>
        /// Scale of the scheme: 0.3 px per mm. Cube 2 joins the merge from Gap12 and cube 3 from
        /// Gap23. GapMax caps both the halo and snapped values, and GapLimit is the largest gap
        /// text accepted.
        /// </summary>
        public const double PxPerMm = 0.3;
        public const double Cube1Right = 46d;
        public const double Gap12 = 60d;
        public const double Gap23 = 180d;
        public const double GapMax = 240d;
        public const double GapLimit = 10000d;

        /// <summary>
        /// Accepts either comma or dot as the decimal separator. Unparsable, NaN, infinite,
        /// negative or above-10000 input returns null, which SetGap shows as rejected. Example: "
        /// 12,5 " gives 12.5.
        /// </summary>
        public static double? ParseGap(string text) {
            double value;
            if (!double.TryParse((text ?? StringTable.GetString42()).Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out value)) {
                return null;
            }
            if (double.IsNaN(value) || double.IsInfinity(value) || value < 0d || value > GapLimit) {
                return null;
            }
            return value;
        }

        /// <summary>
        /// Inverts HandleLeft: the halo is half the gap, so gap = 2·(x − Cube1Right)/PxPerMm,
        /// clamped to 0..240 and rounded to 5 mm. Example: x = 50 gives 26.7, which rounds to 25.
        /// </summary>
        public static double SnapGap(double x) {
            double gap = 2d * (x - Cube1Right) / PxPerMm;
            gap = Math.Max(0d, Math.Min(GapMax, gap));
            return Math.Round(gap / 5d) * 5d;
        }

        public int Merged { get; private set; }

        public bool FromSelection { get; private set; }

        public bool Rejected { get; private set; }

        public double Halo { get; private set; }

        /// <summary>
        /// Cube size 22 px plus a halo on each side. Example: gap 100 gives Halo 15, size 52 and
        /// top 69.
        /// </summary>
        public double HaloSize => 22d + 2d * Halo;

        public double HaloTop => 84d - Halo;

        public double Halo1Left => 24d - Halo;

        public double Halo2Left => 64d - Halo;

        public double Halo3Left => 140d - Halo;

        public double HandleLeft => Cube1Right + Halo - 6d;

        /// <summary>
        /// The first cube is marked kept whenever anything merges.
        /// </summary>
        public SchemeMark Cube1Mark {
            get {
                if (Merged <= 0) {
                    return SchemeMark.None;
                }
                return SchemeMark.Kept;
            }
        }

        public SchemeMark Cube2Mark {
            get {
                if (Merged <= 0) {
                    return SchemeMark.None;
                }
                return SchemeMark.Merged;
            }
        }

        /// <summary>
        /// Cube 3 is marked only when Merged is 3.
        /// </summary>
        public SchemeMark Cube3Mark {
            get {
                if (Merged <= 2) {
                    return SchemeMark.None;
                }
                return SchemeMark.Merged;
            }
        }

        public bool HalosVisible => !Rejected;

        /// <summary>
        /// From a selection only two cubes are shown merging, so the third halo is hidden.
        /// </summary>
        public bool Halo3Visible => !FromSelection && !Rejected;

        public bool MergeVisible => Merged > 0;

        public double MergeWidth => Merged > 2 ? 144 : 68;

        /// <summary>
        /// Precedence is rejected first, then selection mode, then the merge count.
        /// </summary>
        public string Caption {
            get {
                if (Rejected) {
                    return StringTable.GetString43() + GapLimit.ToString(CultureInfo.InvariantCulture) + StringTable.GetString44();
                }
                if (FromSelection) {
                    if (Merged <= 0) {
                        return StringTable.GetString45();
                    }
                    return StringTable.GetString46();
                }
                if (Merged > 2) {
                    return StringTable.GetString47();
                }
                if (Merged > 0) {
                    return StringTable.GetString48();
                }
                return StringTable.GetString49();
            }
        }

        /// <summary>
        /// A null gap sets Rejected and treats the value as 0, giving Halo 0 and Merged 0. Example:
        /// gap 200 gives Halo 30 and Merged 3, or Merged 2 when fromSelection is set. Gaps above
        /// 240 keep Halo at 36.
        /// </summary>
        public void SetGap(double? gap, bool fromSelection) {
            double value = gap.GetValueOrDefault();
            Rejected = !gap.HasValue;
            FromSelection = fromSelection;
            Halo = Math.Min(value, GapMax) / 2d * PxPerMm;
            Merged = value < Gap12 ? 0 : fromSelection || value < Gap23 ? 2 : 3;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}

/*
 * Clamps user-entered minutes to 1–60 and derives timeouts from them, with fixed lower floors for
 * the first sheet and for combined exports.
 */
using System;

namespace Export.Core
{
	public static class TimeBounds
	{
		public const int MinMinutes = 1;

		public const int MaxMinutes = 60;

		public static readonly TimeSpan FirstSheetFloor = TimeSpan.FromSeconds(90.0);

		public static readonly TimeSpan CombinedFloor = TimeSpan.FromSeconds(120.0);

		public static string Label
		{
			get
			{
				return StringResources.StringPool.GetString381() + 1.ToString() + StringResources.StringPool.GetString382() + MaxMinutes.ToString() + StringResources.StringPool.GetString260();
			}
		}

		public static int ClampMinutes(int minutes)
		{
			return Math.Min(MaxMinutes, Math.Max(1, minutes));
		}

		public static TimeSpan MinutesToSpan(int minutes)
		{
			return TimeSpan.FromMinutes(ClampMinutes(minutes));
		}

		/// <summary>
		/// For 1 minute this gives max(90 s, 60 s) = 90 s.
		/// </summary>
		public static TimeSpan WithSheetFloor(int minutes)
		{
			return Max(FirstSheetFloor, MinutesToSpan(minutes));
		}

		public static TimeSpan ComputeTimeout(int minutes, int sheetCount)
		{
			// For 5 minutes and 40 sheets, 10 s × 40 = 400 s beats both the 120 s floor and the
			// 300 s from minutes, so the result is 400 s. A negative count counts as zero.
			return Max(MinutesToSpan(minutes), Max(CombinedFloor, TimeSpan.FromSeconds(10.0 * (double)Math.Max(0, sheetCount))));
		}

		private static TimeSpan Max(TimeSpan first, TimeSpan second)
		{
			if (!(first > second))
			{
				return second;
			}
			return first;
		}
	}
}

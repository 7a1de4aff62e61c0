/*
 * Spreads bar positions along a length as runs of evenly spaced offsets. BuildRuns yields either
 * one uniform run, or a dense run at each end with a coarser middle run. ExpandOffsets flattens
 * the runs into sorted offsets, and CountBars totals their counts.
 */
namespace App.Rebar
{
public struct SpacingRun
{
public double Offset { get; }

public int Count { get; }

public double Spacing { get; }

public double Last => Offset + (Count - 1) * Spacing;

public SpacingRun(double p, int q, double r)
{
Offset = p;
Count = q;
Spacing = r;
}
}
public static class SpacingCalculator
{
private const double Eps = 1E-06;
/// <summary>
/// p is the length, q the main spacing, r the end spacing and s the end-zone length. For example,
/// p=3000, q=200, r=100 and s=1000 give 11 bars from 0 to 1000, 4 bars from 1200 to 1800, and 11
/// bars from 2000 to 3000.
/// </summary>
public static System.Collections.Generic.List<SpacingRun> BuildRuns(double p, double q, double r, double s)
{
System.Collections.Generic.List<SpacingRun> runs = new System.Collections.Generic.List<SpacingRun>();
if (p < 0.0 || q <= 0.0)
{
return runs;
}
if (r > 0.0 && s > 0.0)
{
if (2.0 * s >= p)
{
runs.Add(new SpacingRun(0.0, StepCount(p, r) + 1, r));
return runs;
}
int endZoneCount = StepCount(s, r) + 1;
double startZoneEnd = (endZoneCount - 1) * r;
double endZoneStart = p - startZoneEnd;
runs.Add(new SpacingRun(0.0, endZoneCount, r));
int middleCount = (int)System.Math.Ceiling((endZoneStart - startZoneEnd) / q - Eps) - 1;
if (middleCount >= 1)
{
runs.Add(new SpacingRun(startZoneEnd + q, middleCount, q));
}
runs.Add(new SpacingRun(endZoneStart, endZoneCount, r));
return runs;
}
runs.Add(new SpacingRun(0.0, StepCount(p, q) + 1, q));
return runs;
}
public static System.Collections.Generic.List<double> ExpandOffsets(System.Collections.Generic.IEnumerable<SpacingRun> p)
{
System.Collections.Generic.List<double> offsets = new System.Collections.Generic.List<double>();
if (p == null)
{
return offsets;
}
foreach (SpacingRun run in p)
{
for (int i = 0; i < run.Count; i++)
{
offsets.Add(run.Offset + i * run.Spacing);
}
}
return System.Linq.Enumerable.ToList(System.Linq.Enumerable.OrderBy(offsets, (double v) => v));
}
public static int CountBars(System.Collections.Generic.IEnumerable<SpacingRun> p)
{
if (p == null)
{
return 0;
}
return System.Linq.Enumerable.Sum(p, (SpacingRun b) => b.Count);
}
private static int StepCount(double length, double spacing)
{
// Eps lets an exact division that computes as 9.9999999, such as 1000/100, still count 10 steps.
return System.Math.Max(0, (int)System.Math.Floor(length / spacing + Eps));
}
}
}

namespace App.Rebar
{
public struct SpacingRun
{
public double Offset { get; }

public int Count { get; }

public double Spacing { get; }

/// <summary>
/// Offset of the final bar, e.g. offset 0, 4 bars at 100 gives 300.
/// </summary>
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
/// p is the length, q the middle spacing, r the end spacing and s the end zone length; any negative
/// length or non-positive middle spacing gives an empty list.
/// </summary>
public static System.Collections.Generic.List<SpacingRun> BuildRuns(double p, double q, double r, double s)
{
System.Collections.Generic.List<SpacingRun> list = new System.Collections.Generic.List<SpacingRun>();
if (p < 0.0 || q <= 0.0)
{
return list;
}
if (r > 0.0 && s > 0.0)
{
// When the two end zones would meet, the whole length uses the end spacing.
if (2.0 * s >= p)
{
list.Add(new SpacingRun(0.0, StepCount(p, r) + 1, r));
return list;
}
int num = StepCount(s, r) + 1;
double num2 = (num - 1) * r;
double num3 = p - num2;
list.Add(new SpacingRun(0.0, num, r));
// Middle bars fill strictly between the zones, e.g. length 3000, zones ending at 1000 and starting
// at 2000, spacing 200 gives ceiling(1000/200)-1 = 4 bars.
int num4 = (int)System.Math.Ceiling((num3 - num2) / q - 1E-06) - 1;
if (num4 >= 1)
{
list.Add(new SpacingRun(num2 + q, num4, q));
}
list.Add(new SpacingRun(num3, num, r));
return list;
}
list.Add(new SpacingRun(0.0, StepCount(p, q) + 1, q));
return list;
}
public static System.Collections.Generic.List<double> ExpandOffsets(System.Collections.Generic.IEnumerable<SpacingRun> p)
{
System.Collections.Generic.List<double> list = new System.Collections.Generic.List<double>();
if (p == null)
{
return list;
}
foreach (SpacingRun item in p)
{
for (int i = 0; i < item.Count; i++)
{
list.Add(item.Offset + i * item.Spacing);
}
}
return System.Linq.Enumerable.ToList(System.Linq.Enumerable.OrderBy(list, (double v) => v));
}
public static int CountBars(System.Collections.Generic.IEnumerable<SpacingRun> p)
{
if (p == null)
{
return 0;
}
return System.Linq.Enumerable.Sum(p, (SpacingRun b) => b.Count);
}
private static int StepCount(double p, double q)
{
// The small epsilon keeps an exact multiple such as 1000/200 from flooring to 4 after rounding
// error.
return System.Math.Max(0, (int)System.Math.Floor(p / q + 1E-06));
}
}
}

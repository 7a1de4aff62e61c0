/*
 * Height arithmetic that subtracts an offset from a positive width or else the bottom, or from
 * bottom minus a delta.
 */
namespace Planning
{
public static class HeightMath
{
    public static double SubtractFallback(double bot, double w, double ra)
    {
        double width = w > 0 ? w : bot;
        return width - ra;
    }

    public static double Remainder(double bot, double delta, double ra)
    {
        return bot - delta - ra;
    }
}
}

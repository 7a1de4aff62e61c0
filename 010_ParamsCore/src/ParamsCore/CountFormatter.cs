/*
 * Builds count phrases by picking one of three noun forms from the last two digits; DescribeCounts
 * joins two such phrases with fixed text.
 */
namespace ParamsCore;

using System;
using System.Globalization;
using Strings;

// Counts with the noun in the plural form Russian asks for.
public static class CountFormatter
{
  public static string CountWithNoun(int count, string one, string few, string many)
  {
    var lastTwo = Math.Abs(count) % 100;
    var last = lastTwo % 10;
    string noun;
    // For example, 11 to 14 and 111 take many, 21 takes one, 22 takes few and 25 takes many. A
    // negative count uses its absolute value.
    if (lastTwo >= 11 && lastTwo <= 14) noun = many;
    else if (last == 1) noun = one;
    else if (last >= 2 && last <= 4) noun = few;
    else noun = many;
    return count.ToString(CultureInfo.CurrentCulture) + StringPool.GetString127() + noun;
  }

  public static string DescribeCounts(int first, int second)
  {
    return StringPool.GetString176()
      + CountWithNoun(first, StringPool.GetString177(), StringPool.GetString178(), StringPool.GetString179())
      + StringPool.GetString180()
      + CountWithNoun(second, StringPool.GetString181(), StringPool.GetString182(), StringPool.GetString183())
      + StringPool.GetString160();
  }
}

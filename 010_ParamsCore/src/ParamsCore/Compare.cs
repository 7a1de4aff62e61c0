/*
 * Compares a source element's parameter values with each target's and builds the preview plan.
 * BuildChanges walks every target and every requested name and asks SkipReason whether the value
 * may be written. For each pair it records the old and new text and whether the raw values already
 * match. Summarize then sorts the plan lines into changed, unchanged and skipped for the text
 * under the list, and ValueOrFallback and NonEmptyOrEmpty give display text for one line.
 */
namespace ParamsCore;

using System;
using System.Collections.Generic;
using Strings;

// A parameter as read from one element: whether it exists, whether it is read
// only, the kind of its value, and the value as text and untouched.
public sealed class ParamValue
{
  public bool Exists;
  public bool ReadOnly;
  public string Kind;
  public string Text;
  public string Raw;

  /// <summary>
  /// One shared instance with Exists false stands for every absent target parameter. Changing its
  /// fields would change it for all users.
  /// </summary>
  public static readonly ParamValue Missing = new ParamValue();
}


// One parameter of one target element with the old and the new text and why it
// will be skipped, if it will. Same — the two already hold the same value.
public sealed class ParamChange
{
  /// <summary>
  /// Index of the target in the list passed to BuildChanges.
  /// </summary>
  public int Target;
  public string Param;
  public string Old;
  public string New;
  public string Skip;
  public bool Same;
}


// The rules the copy follows, kept here so they do not need a window: why a
// value cannot be written and what the summary of the plan says.
public static class ChangeMessages2
{
  public const string NoParam = "у элемента нет такого параметра";
  public const string ReadOnly = "параметр только для чтения";
  public const string OtherKind = "у параметра другой тип значения, чем у эталона";
  public const string EmptyValue = "пусто";

  public static string Bracket(string value)
  {
    return StringPool.GetString161() + value + StringPool.GetString162();
  }

  // Why the source value cannot go into the target, or null when it can.
  public static string SkipReason(ParamValue source, ParamValue target, string readOnlyReason, string skip)
  {
    // Checks run in a fixed order: the caller's own skip text, then a missing target, then read
    // only, then a kind mismatch. The kind is compared only when the source value exists.
    if (!string.IsNullOrEmpty(skip)) return skip;
    if (target == null || !target.Exists) return StringPool.GetString163();
    if (target.ReadOnly) return string.IsNullOrEmpty(readOnlyReason) ? StringPool.GetString149() : Bracket(readOnlyReason);
    if (source != null && source.Exists && source.Kind != target.Kind) return StringPool.GetString164();
    return null;
  }

  // One line per parameter on every target element, with the skip reason and
  // whether the target already holds the value.
  public static List<ParamChange> BuildChanges(IList<string> names, IDictionary<string, ParamValue> source, IList<IDictionary<string, ParamValue>> targets, IList<string> reasons, IList<string> skips)
  {
    var plan = new List<ParamChange>();
    if (names == null || source == null || targets == null) return plan;
    for (var index = 0; index < targets.Count; index++)
    {
      foreach (var name in names)
      {
        // A name the source lacks produces no line at all, whereas a name the target lacks still
        // produces a line with a skip reason.
        if (!source.TryGetValue(name, out var src) || src == null || !src.Exists) continue;
        ParamValue dst;
        if (targets[index] == null || !targets[index].TryGetValue(name, out dst) || dst == null) dst = ParamValue.Missing;
        // Reasons and skips are matched to targets by index; when a list is shorter, the extra
        // targets get null.
        var reason = SkipReason(src, dst, reasons != null && index < reasons.Count ? reasons[index] : null, skips != null && index < skips.Count ? skips[index] : null);
        // Same is set only on lines that are not skipped. It compares Raw ordinally, so values
        // that display alike but differ in raw form count as a change, and two null Raw values
        // count as the same.
        plan.Add(new ParamChange
        {
          Target = index,
          Param = name,
          Old = dst.Exists ? dst.Text ?? string.Empty : string.Empty,
          New = src.Text ?? string.Empty,
          Skip = reason,
          Same = reason == null && string.Equals(dst.Raw, src.Raw, StringComparison.Ordinal),
        });
      }
    }
    return plan;
  }

  public static string ValueOrFallback(string skip, string value)
  {
    if (string.IsNullOrEmpty(skip)) return NonEmptyOrEmpty(value);
    return StringPool.GetString165() + skip;
  }

  public static string NonEmptyOrEmpty(string value)
  {
    if (!string.IsNullOrEmpty(value)) return value;
    return StringPool.GetString166();
  }

  // The summary under the list: how many changes, unchanged and skipped lines.
  public static string Summarize(IList<ParamChange> plan)
  {
    if (plan == null || plan.Count == 0) return StringPool.GetString167();
    var changed = 0;
    var same = 0;
    var skipped = 0;
    foreach (var line in plan)
    {
      // Any non-null Skip counts the line as skipped, including an empty one. For example, 3 new,
      // 1 equal and 2 skipped lines give a count of 3 plus the extra parts for 1 and 2.
      if (line.Skip != null) skipped++;
      else if (line.Same) same++;
      else changed++;
    }
    var result = StringPool.GetString105() + CountFormatter.CountWithNoun(changed, StringPool.GetString168(), StringPool.GetString169(), StringPool.GetString170());
    if (same > 0) result += StringPool.GetString171() + same.ToString();
    if (skipped > 0) result += StringPool.GetString172() + skipped.ToString();
    return result;
  }
}

/*
 * Holds the figures one parameter gives over a selection; the setters are internal, so only code
 * in this assembly fills them in.
 */
namespace ParamsCore;

using System;
using System.Collections.Generic;
using Strings;

// The values of one parameter over the selection: its kind, the total, how many
// elements have it and how often each value occurs.
public sealed class ValueSummary
{
  public string Name { get; internal set; }
  public string Kind { get; internal set; }
  public string KindLabel { get; internal set; }
  public string Display { get; internal set; }
  public double Total { get; internal set; }
  public int Count { get; internal set; }

  public bool IsText { get { return Kind == StringPool.GetString247(); } }

  /// <summary>
  /// Values compare ordinally, so values differing only in case are counted separately.
  /// </summary>
  public IDictionary<string, int> Values { get; } = new Dictionary<string, int>(StringComparer.Ordinal);
}

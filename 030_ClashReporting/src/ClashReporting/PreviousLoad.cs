/*
 * Sorts active clash rows that have a gone side into a closure report. A row whose participant is
 * deleted, or has left its link without reappearing in another model, is kept as a row. Otherwise,
 * a row with a side still marked gone only raises the Closed count.
 */
using System;
using System.Collections.Generic;

namespace ClashReporting {
  public sealed class ClosureReport {
    public int Closed { get; internal set; }

    public List<IssueItem> Rows { get; } = new List<IssueItem>();
  }

  public static class ClosureAnalyzer {
    /// <summary>
    /// Both values are walked so each row's A side and B side get the same check.
    /// </summary>
    static readonly bool[] Both = new[] { true, false };

    public static ClosureReport BuildClosureReport(IEnumerable<IssueItem> rows, ICollection<string> otherModelNames) {
      ClosureReport result = new ClosureReport();
      if (rows == null) {
        return result;
      }
      foreach (IssueItem row in rows) {
        // Only active rows flagged as having a gone side are considered; nulls and other states
        // are skipped.
        if (row == null || row.State != ClashState.Active || !row.HasGone) {
          continue;
        }
        bool wasClosed = false;
        bool stillFindable = false;
        foreach (bool sideA in Both) {
          if (IsRowRemoved(row, sideA, otherModelNames)) {
            wasClosed = true;
          } else if (row.IsGoneSide(sideA)) {
            stillFindable = true;
          }
        }
        // A removed side wins: a row with one removed side and one gone side is listed, not
        // counted.
        if (wasClosed) {
          result.Rows.Add(row);
        } else if (stillFindable) {
          ++result.Closed;
        }
      }
      return result;
    }

    public static bool IsRowRemoved(IssueItem row, bool sideA, ICollection<string> otherModelNames) {
      if (row == null) {
        return false;
      }
      switch (row.GetPresence(sideA)) {
        case LinkStatus.Deleted:
          return true;
        case LinkStatus.GoneFromLink:
          // A side that left its link counts as removed only when Links finds no other model that
          // could still hold it.
          return !Links(row.GetLink(sideA), otherModelNames);
        default:
          return false;
      }
    }

    static bool Links(string sideModelName, ICollection<string> otherModelNames) {
      // With no other model names, nothing can hold the element, so a side that left its link is
      // reported as removed.
      if (otherModelNames == null || otherModelNames.Count == 0) {
        return false;
      }
      // A side with no model name is treated as possibly present elsewhere when other models
      // exist.
      if (string.IsNullOrEmpty(sideModelName)) {
        return true;
      }
      foreach (string other in otherModelNames) {
        if (string.Equals(other, sideModelName, StringComparison.OrdinalIgnoreCase)) {
          return true;
        }
      }
      return false;
    }
  }
}

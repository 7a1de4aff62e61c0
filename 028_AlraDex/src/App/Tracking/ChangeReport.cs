/*
 * Collects the outcome of one change pass: deleted and restored numbers, plus whether any tracked
 * entry was touched.
 */
using System.Collections.Generic;

namespace App.Tracking {
  public sealed class ChangeReport {
    public List<long> Deleted { get; } = new List<long>();
    public List<long> Restored { get; } = new List<long>();
    public bool Modified { get; set; }
    public bool Any { get { return this.Deleted.Count > 0 || this.Restored.Count > 0 || this.Modified; } }
  }
}

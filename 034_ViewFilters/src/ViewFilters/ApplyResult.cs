using System.Collections.Generic;

namespace ViewFilters
{
  /// <summary>
  /// What an apply did - counts and the names of what failed or was busy.
  /// </summary>
  public class ApplyResult
  {
    /// <summary>
    /// The views the apply went through; Skipped counts the ones it passed over.
    /// </summary>
    public int Done { get; set; }
    public int Skipped { get; set; }
    public string Note { get; set; }
    public List<string> Failures { get; } = new List<string>();
    public List<string> Busy { get; } = new List<string>();
  }
}

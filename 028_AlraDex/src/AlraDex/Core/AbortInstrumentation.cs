using System.Collections.Generic;

namespace AlraDex.Core
{
  public static partial class Diagnostics
  {
    /// <summary>
    /// Model edits that a tool had to give up (a refused or rolled-back commit), kept until the
    /// next tool starts, which writes them to the diagnostic log.
    /// </summary>
    public static class AbortInstrumentation
    {
      private static readonly List<string> Pending = new List<string>();

      public static void Note(string what)
      {
        lock (Pending) Pending.Add(what);
      }

      public static void LogAndClear()
      {
        string[] lines;
        lock (Pending)
        {
          lines = Pending.ToArray();
          Pending.Clear();
        }
        foreach (string line in lines) Line(line);
      }
    }
  }
}

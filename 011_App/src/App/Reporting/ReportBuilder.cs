/*
 * Builds user-facing texts from table strings: a multi-line change summary assembled as a list of
 * lines and joined with a table separator, and a one-line selection description.
 */
namespace App.Reporting {
  public static class ReportBuilder {
    public const int NamesShown = 5;

    public static string BuildSummary(System.Collections.Generic.IList<string> names, string targetName, int typeCount, int instanceCount, int busyCount, int failedCount) {
      // A null or one-item list counts as singular, so the header and no-change wording pick their
      // singular forms.
      bool plural = names != null && names.Count > 1;
      // At most five names are passed on; when Glue.Names returns null, a table fallback string
      // stands in.
      string shownNames = AlraDex.Core.Watch.Glue.Names(names, 5, null) ?? StringTables.StringTable.GetString50();
      System.Collections.Generic.List<string> lines;
      int total;
      System.Collections.Generic.List<string> header = new System.Collections.Generic.List<string>();
      header.Add((plural ? StringTables.StringTable.GetString52() : StringTables.StringTable.GetString51()) + shownNames + StringTables.StringTable.GetString53() + targetName + StringTables.StringTable.GetString54());
      header.Add(string.Empty);
      lines = header;
      total = typeCount + instanceCount;
      if (total == 0) {
        lines.Add(StringTables.StringTable.GetString55() + (plural ? StringTables.StringTable.GetString57() : StringTables.StringTable.GetString56()) + StringTables.StringTable.GetString58());
      } else {
        string line = StringTables.StringTable.GetString59() + total.ToString();
        // Example: 2 types and 3 instances give a total of 5, and because both are positive the
        // line also shows 2 and 3 separately.
        if (typeCount > 0 && instanceCount > 0) {
          line = line + StringTables.StringTable.GetString60() + typeCount.ToString() + StringTables.StringTable.GetString61() + instanceCount.ToString() + StringTables.StringTable.GetString62();
        }
        else if (typeCount > 0) {
          line += StringTables.StringTable.GetString63();
        }
        lines.Add(line + StringTables.StringTable.GetString64());
      }
      // Busy and failure lines appear only for positive counts, closed with the same terminator as
      // the result line.
      if (busyCount > 0) {
        lines.Add(StringTables.StringTable.GetString65() + busyCount.ToString() + StringTables.StringTable.GetString64());
      }
      if (failedCount > 0) {
        lines.Add(StringTables.StringTable.GetString66() + failedCount.ToString() + StringTables.StringTable.GetString64());
      }
      lines.Add(string.Empty);
      lines.Add(StringTables.StringTable.GetString67());
      lines.Add(StringTables.StringTable.GetString68());
      return string.Join(StringTables.StringTable.GetString69(), lines);
    }

    public static string DescribeSelection(System.Collections.Generic.IList<string> names, int count) {
      // Null or empty input gives a fixed string; one name is shown with the count; several names
      // show how many, then the count.
      if (names == null || names.Count == 0) {
        return StringTables.StringTable.GetString70();
      }

      if (names.Count == 1) {
        return names[0] + StringTables.StringTable.GetString71() + count.ToString();
      }

      return StringTables.StringTable.GetString72() + names.Count.ToString() + StringTables.StringTable.GetString73() + count.ToString();
    }
  }
}

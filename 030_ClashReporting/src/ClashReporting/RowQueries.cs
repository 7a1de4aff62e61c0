/*
 * Filters, groups and orders clash rows for reports. MatchesFilter tests a row against every set
 * criterion of a ClashFilter. The label helpers derive the floor, model-pair, grid and assignee
 * keys that rows are grouped by. RowComparer ranks those keys at each grouping level, then falls
 * back to a chosen sort field and finally to the row's Order. The remaining helpers list distinct
 * values to offer as filter choices and keep a list of named filter presets, matched by trimmed
 * name ignoring case.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Strings;

namespace ClashReporting {
  public static class RowQueries {
    public const string NoFloor = "Без этажа";
    public const string NoFile = "без файла";
    public const string NoAssignee = "Без ответственного";
    public const string NoGrid = "Без осей";

    /// <summary>
    /// The position in this array is the status rank used by SourceRank and the listing order in
    /// GetSourceStatusValues. Lookups use a trimmed, lower-cased status with exact equality, so an
    /// entry matches only in that form.
    /// </summary>
    public static readonly string[] SourceStatuses = new[] { StringTable.GetString21(), StringTable.GetString22(), StringTable.GetString23(), StringTable.GetString24(), StringTable.GetString25() };

    /// <summary>
    /// A null row never matches and a null filter matches everything. Each criterion is skipped
    /// when it is empty, zero or false, and a row must pass every criterion that is set.
    /// </summary>
    public static bool MatchesFilter(IssueItem row, ClashFilter filter, ClashKeySet loaded) {
      if (row == null) {
        return false;
      }
      if (filter == null) {
        return true;
      }

      ClashResult issue = row.Item;

      if (!string.IsNullOrEmpty(filter.Test) && row.TestName != filter.Test) {
        return false;
      }
      if (!string.IsNullOrEmpty(filter.State) && row.State != IssueItem.ParseState(filter.State)) {
        return false;
      }
      // The floor matches if either participant's layer equals it, after trimming and ignoring
      // case.
      if (!string.IsNullOrEmpty(filter.Floor) && !Same(issue.FirstParticipant.Layer, filter.Floor) && !Same(issue.SecondParticipant.Layer, filter.Floor)) {
        return false;
      }
      // GetModelPairKey orders the two names, so a pair filter matches whichever participant comes
      // from which model.
      if (!string.IsNullOrEmpty(filter.Pair) && !string.Equals(GetModelPairKey(issue), filter.Pair, StringComparison.OrdinalIgnoreCase)) {
        return false;
      }
      if (!string.IsNullOrEmpty(filter.SourceStatus) && !string.Equals(Trim(issue.SourceStatus), filter.SourceStatus, StringComparison.OrdinalIgnoreCase)) {
        return false;
      }
      // Only a null Assignee means unset. An empty string is an active filter that matches rows
      // with no assignee, because Trim turns null into empty.
      if (filter.Assignee != null && !string.Equals(Trim(row.Assignee), filter.Assignee.Trim(), StringComparison.OrdinalIgnoreCase)) {
        return false;
      }
      // The depth must be strictly greater than the minimum. With a minimum of 50, a clash at -50
      // mm has depth 50 and is dropped, while -50.1 passes. Rows with no distance have depth 0 and
      // are always dropped.
      if (filter.MinDepthMm > 0 && AbsoluteDepth(issue) <= filter.MinDepthMm) {
        return false;
      }
      if (filter.OnlyGone && !row.HasGone) {
        return false;
      }
      // OnlyNew with no loaded set or no NewKeys rejects every row.
      if (filter.OnlyNew && (loaded == null || loaded.NewKeys == null || !loaded.NewKeys.Contains(row.Key))) {
        return false;
      }
      // Only the calendar date of CreatedAt is compared, so a row found on the filter day passes;
      // rows with no creation date are dropped.
      if (filter.FoundAfterDate.HasValue && (!issue.CreatedAt.HasValue || issue.CreatedAt.Value.Date < filter.FoundAfterDate.Value)) {
        return false;
      }
      // OnlyThisModel is ignored when no loaded set is given.
      if (filter.OnlyThisModel && loaded != null && !MatchesModel(issue, loaded)) {
        return false;
      }
      if (filter.OnlyMine) {
        // OnlyMine rejects every row when the current user name is missing or blank.
        string me = loaded != null ? Trim(loaded.Me) : string.Empty;
        if (me.Length == 0 || !string.Equals(Trim(row.Assignee), me, StringComparison.OrdinalIgnoreCase)) {
          return false;
        }
      }
      if (!string.IsNullOrWhiteSpace(filter.Search)
          && row.SearchBlob.IndexOf(filter.Search.Trim(), StringComparison.OrdinalIgnoreCase) < 0) {
        return false;
      }
      return true;
    }

    /// <summary>
    /// If ThisModelNames holds any non-empty name, that list alone decides, and ThisModel is never
    /// consulted. If there is no such name, ThisModel is used. If neither is set, every issue
    /// matches. For example, names {"", "Arch"} require a participant file named Arch.
    /// </summary>
    public static bool MatchesModel(ClashResult issue, ClashKeySet loaded) {
      if (issue == null) {
        return false;
      }
      bool restricted = false;
      if (loaded != null && loaded.ThisModelNames != null) {
        foreach (string name in loaded.ThisModelNames) {
          if (string.IsNullOrEmpty(name)) {
            continue;
          }
          restricted = true;
          if (FileMatches(issue.FirstParticipant.SourceFile, name) || FileMatches(issue.SecondParticipant.SourceFile, name)) {
            return true;
          }
        }
      }
      if (restricted) {
        return false;
      }
      string thisModel = loaded == null ? null : loaded.ThisModel;
      if (string.IsNullOrEmpty(thisModel)) {
        return true;
      }
      return FileMatches(issue.FirstParticipant.SourceFile, thisModel) || FileMatches(issue.SecondParticipant.SourceFile, thisModel);
    }

    /// <summary>
    /// Ten criteria are counted; OnlyMine, OnlyThisModel and Search are not, and HasActiveFilters
    /// checks those three separately.
    /// </summary>
    public static int CountActiveFilters(ClashFilter filter) {
      if (filter == null) {
        return 0;
      }
      int count = 0;
      if (!string.IsNullOrEmpty(filter.Test)) ++count;
      if (!string.IsNullOrEmpty(filter.Floor)) ++count;
      if (!string.IsNullOrEmpty(filter.Pair)) ++count;
      if (!string.IsNullOrEmpty(filter.State)) ++count;
      if (!string.IsNullOrEmpty(filter.SourceStatus)) ++count;
      if (filter.Assignee != null) ++count;
      if (filter.MinDepthMm > 0) ++count;
      if (filter.OnlyNew) ++count;
      if (filter.FoundAfterDate.HasValue) ++count;
      if (filter.OnlyGone) ++count;
      return count;
    }

    public static bool HasActiveFilters(ClashFilter filter) {
      return filter != null
        && (CountActiveFilters(filter) > 0 || filter.OnlyMine || filter.OnlyThisModel || !string.IsNullOrWhiteSpace(filter.Search));
    }

    public static void ClearFilters(ClashFilter filter) {
      if (filter == null) {
        return;
      }
      filter.Search = string.Empty;
      filter.OnlyThisModel = false;
      filter.OnlyMine = false;
      filter.Test = null;
      filter.Floor = null;
      filter.Pair = null;
      filter.State = null;
      filter.SourceStatus = null;
      filter.Assignee = null;
      filter.MinDepthMm = 0d;
      filter.OnlyNew = false;
      filter.FoundAfter = null;
      filter.OnlyGone = false;
    }

    /// <summary>
    /// A missing distance counts as depth 0, so such clashes sort as the shallowest.
    /// </summary>
    public static double AbsoluteDepth(ClashResult issue) {
      if (issue == null || !issue.DistanceMm.HasValue) {
        return 0d;
      }
      return Math.Abs(issue.DistanceMm.Value);
    }

    /// <summary>
    /// The two file names are put in culture order, ignoring case, so a clash between Arch and
    /// Struct gets the same key whichever participant is first.
    /// </summary>
    public static string GetModelPairKey(ClashResult issue) {
      if (issue == null) {
        return StringTable.GetString14();
      }
      string a = SourceName(issue.FirstParticipant.SourceFile);
      string b = SourceName(issue.SecondParticipant.SourceFile);
      if (string.Compare(a, b, StringComparison.CurrentCultureIgnoreCase) > 0) {
        string swap = a; a = b; b = swap;
      }
      return a + StringTable.GetString15() + b;
    }

    /// <summary>
    /// The first participant's layer is preferred; the second is used only when the first is blank.
    /// </summary>
    public static string GetLayerName(ClashResult issue) {
      if (issue == null) {
        return StringTable.GetString16();
      }
      string a = Trim(issue.FirstParticipant.Layer);
      if (a.Length > 0) {
        return a;
      }
      string b = Trim(issue.SecondParticipant.Layer);
      return b.Length > 0 ? b : StringTable.GetString16();
    }

    public static string GetGridName(ClashResult issue) {
      string grid = issue != null ? Trim(issue.GridLocation) : string.Empty;
      // The grid text is cut at the first marker only when the marker is not at position 0; a
      // marker at the start leaves the text whole.
      int cut = grid.IndexOf(StringTable.GetString17(), StringComparison.Ordinal);
      if (cut > 0) {
        grid = grid.Substring(0, cut).Trim();
      }
      return grid.Length > 0 ? grid : StringTable.GetString18();
    }

    public static string GetAssigneeLabel(IssueItem row) {
      string name = row != null ? Trim(row.Assignee) : string.Empty;
      return name.Length > 0 ? name : StringTable.GetString19();
    }

    public static int GetLevelCount(ReportColumn grouping) {
      // Only TestAndGroup has two levels: the test name at level 0 and the group label at level 1.
      return grouping == ReportColumn.TestAndGroup ? 2 : 1;
    }

    public static string GetGroupKey(IssueItem row, ReportColumn grouping, int level) {
      if (row == null) {
        return string.Empty;
      }
      switch (grouping) {
        case ReportColumn.Floor: return GetLayerName(row.Item);
        case ReportColumn.ModelPair: return GetModelPairKey(row.Item);
        case ReportColumn.Assignee: return GetAssigneeLabel(row);
        case ReportColumn.State: return IssueItem.StateLabel(row.State);
        case ReportColumn.Grid: return GetGridName(row.Item);
        // TestAndGroup and any grouping not listed above end here.
        default: return level == 0 ? row.TestName : row.GroupLabel;
      }
    }

    /// <summary>
    /// There are three ranking schemes. TestAndGroup ranks names by first appearance in Order.
    /// State ranks every state label by its numeric enum value, whatever rows are given. Other
    /// groupings sort names naturally and move placeholder labels after all the rest; for example,
    /// Floor 10, Floor 2 and the no-floor label rank 1, 0 and 2.
    /// </summary>
    public static Dictionary<string, int> BuildGroupRanks(IList<IssueItem> rows, ReportColumn grouping, int level) {
      Dictionary<string, int> result = new Dictionary<string, int>(StringComparer.Ordinal);
      if (grouping == ReportColumn.TestAndGroup) {
        foreach (IssueItem row in rows.OrderBy(r => r.Order)) {
          string name = GetGroupKey(row, grouping, level);
          if (!result.ContainsKey(name)) {
            result[name] = result.Count;
          }
        }
        return result;
      }
      if (grouping == ReportColumn.State) {
        foreach (ClashState state in Enum.GetValues(typeof(ClashState))) {
          result[IssueItem.StateLabel(state)] = (int)state;
        }
        return result;
      }
      List<string> names = rows.Select(row => GetGroupKey(row, grouping, level)).Distinct(StringComparer.Ordinal).ToList();
      names.Sort(CompareNatural);
      List<string> unresolved = new List<string>();
      foreach (string name in names) {
        if (IsPlaceholder(name)) {
          unresolved.Add(name);
        } else {
          result[name] = result.Count;
        }
      }
      foreach (string name in unresolved) {
        result[name] = result.Count;
      }
      return result;
    }

    /// <summary>
    /// Besides the fallback labels, any key containing the no-file name that SourceName returns
    /// counts as a placeholder, so model pairs with an unnamed side go last.
    /// </summary>
    static bool IsPlaceholder(string name) {
      return name == StringTable.GetString16() || name == StringTable.GetString19() || name == StringTable.GetString18()
        || name.IndexOf(StringTable.GetString20(), StringComparison.Ordinal) >= 0;
    }

    /// <summary>
    /// Keys and ranks are built once from the rows given to the constructor. A row added later has
    /// its key computed on each call and gets rank int.MaxValue if the key is unknown, so it sorts
    /// after every known group.
    /// </summary>
    public sealed class RowComparer : IComparer<IssueItem>, System.Collections.IComparer {
      readonly ReportColumn _grouping;
      readonly SortField _sort;
      readonly Dictionary<string, int>[] _ranks;
      readonly Dictionary<IssueItem, string[]> _names = new Dictionary<IssueItem, string[]>();

      public RowComparer(IEnumerable<IssueItem> source, ReportColumn grouping, SortField sort) {
        _grouping = grouping;
        _sort = sort;
        int levels = GetLevelCount(grouping);
        _ranks = new Dictionary<string, int>[levels];
        List<IssueItem> rows = source != null ? source.ToList() : new List<IssueItem>();
        // the grouping attribute is parsed once per row, not on every comparison step of the sort
        foreach (IssueItem row in rows) {
          if (row != null && !_names.ContainsKey(row)) {
            string[] names = new string[levels];
            for (int level = 0; level < levels; ++level) {
              names[level] = GetGroupKey(row, grouping, level);
            }
            _names[row] = names;
          }
        }
        for (int level = 0; level < levels; ++level) {
          _ranks[level] = BuildGroupRanks(rows, grouping, level);
        }
      }

      public int Compare(object x, object y) {
        // Objects that are not IssueItem become null and therefore sort last.
        return Compare(x as IssueItem, y as IssueItem);
      }

      public int Compare(IssueItem x, IssueItem y) {
        if (ReferenceEquals(x, y)) {
          return 0;
        }
        // Nulls sort after all rows.
        if (x == null) {
          return 1;
        }
        if (y == null) {
          return -1;
        }
        for (int level = 0; level < _ranks.Length; ++level) {
          string left = Name(x, level);
          string right = Name(y, level);
          int byRank = Rank(level, left).CompareTo(Rank(level, right));
          // Equal ranks with different names occur when both names are unranked; culture text
          // order then separates them.
          if (byRank == 0 && !string.Equals(left, right, StringComparison.Ordinal)) {
            byRank = string.Compare(left, right, StringComparison.CurrentCultureIgnoreCase);
          }
          if (byRank != 0) {
            return byRank;
          }
        }
        int byKey = RowQueries.CompareBy(x, y, _sort);
        // Order is the last tie-breaker, so rows that are equal on every key keep a stable
        // relative order.
        return byKey != 0 ? byKey : x.Order.CompareTo(y.Order);
      }

      string Name(IssueItem row, int level) {
        string[] names;
        return _names.TryGetValue(row, out names) ? names[level] : GetGroupKey(row, _grouping, level);
      }

      int Rank(int level, string name) {
        int rank;
        return _ranks[level].TryGetValue(name, out rank) ? rank : int.MaxValue;
      }
    }

    /// <summary>
    /// Depth puts the deepest first. Date puts the newest first and undated rows last. Status
    /// orders by state, then by SourceRank. Floor puts placeholder floors last and orders the rest
    /// naturally. Any other field leaves the order to the caller.
    /// </summary>
    public static int CompareBy(IssueItem x, IssueItem y, SortField sort) {
      switch (sort) {
        case SortField.Depth:
          return AbsoluteDepth(y.Item).CompareTo(AbsoluteDepth(x.Item));
        case SortField.Date: {
          DateTime? a = x.Item.CreatedAt;
          DateTime? b = y.Item.CreatedAt;
          if (a.HasValue != b.HasValue) {
            return a.HasValue ? -1 : 1;
          }
          return !a.HasValue ? 0 : b.Value.CompareTo(a.Value);
        }
        case SortField.Status: {
          int byState = x.State.CompareTo(y.State);
          return byState != 0 ? byState : SourceRank(x.Item.SourceStatus).CompareTo(SourceRank(y.Item.SourceStatus));
        }
        case SortField.Floor: {
          string a = GetLayerName(x.Item);
          string b = GetLayerName(y.Item);
          if ((a == StringTable.GetString16()) != (b == StringTable.GetString16())) {
            return a == StringTable.GetString16() ? 1 : -1;
          }
          return CompareNatural(a, b);
        }
        default:
          return 0;
      }
    }

    static int SourceRank(string status) {
      int index = Array.IndexOf(SourceStatuses, Trim(status).ToLowerInvariant());
      // Statuses not in the list share one rank after all known ones.
      return index >= 0 ? index : SourceStatuses.Length;
    }

    /// <summary>
    /// Runs of digits compare as numbers. Leading zeros are stripped, the longer run is larger, and
    /// runs of equal length compare by digit. So "Floor 2" sorts before "Floor 10", and "007" ties
    /// with "7" and comparison continues. Other characters compare one at a time by culture,
    /// ignoring case.
    /// </summary>
    public static int CompareNatural(string left, string right) {
      left = left ?? string.Empty;
      right = right ?? string.Empty;
      int i = 0, j = 0;
      while (i < left.Length && j < right.Length) {
        if (char.IsDigit(left[i]) && char.IsDigit(right[j])) {
          int a0 = i;
          while (i < left.Length && char.IsDigit(left[i])) ++i;
          int b0 = j;
          while (j < right.Length && char.IsDigit(right[j])) ++j;
          string a = left.Substring(a0, i - a0).TrimStart('0');
          string b = right.Substring(b0, j - b0).TrimStart('0');
          int byLength = a.Length == b.Length ? string.CompareOrdinal(a, b) : a.Length.CompareTo(b.Length);
          if (byLength != 0) {
            return byLength;
          }
        } else {
          int cmp = string.Compare(left[i].ToString(), right[j].ToString(), StringComparison.CurrentCultureIgnoreCase);
          if (cmp != 0) {
            return cmp;
          }
          ++i; ++j;
        }
      }
      // When one side runs out, the one with less text left comes first, so "A" sorts before "A1".
      return (left.Length - i).CompareTo(right.Length - j);
    }

    public static List<string> GetDistinctLayers(IEnumerable<IssueItem> rows) {
      HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
      List<string> result = new List<string>();
      foreach (IssueItem row in rows) {
        // Layers from both participants are collected; duplicates differing only in case keep the
        // first spelling seen.
        foreach (string layer in new[] { row.Item.FirstParticipant.Layer, row.Item.SecondParticipant.Layer }) {
          string name = Trim(layer);
          if (name.Length > 0 && seen.Add(name)) {
            result.Add(name);
          }
        }
      }
      result.Sort(CompareNatural);
      return result;
    }

    public static List<KeyValuePair<string, int>> CountByModelPair(IEnumerable<IssueItem> rows) {
      // The most frequent pairs come first, and equal counts are ordered by name.
      return rows.GroupBy(row => GetModelPairKey(row.Item), StringComparer.OrdinalIgnoreCase)
        .Select(group => new KeyValuePair<string, int>(group.Key, group.Count()))
        .OrderByDescending(pair => pair.Value)
        .ThenBy(pair => pair.Key, StringComparer.CurrentCultureIgnoreCase)
        .ToList();
    }

    public static List<string> GetDistinctAssignees(IEnumerable<IssueItem> rows) {
      HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
      List<string> result = new List<string>();
      foreach (IssueItem row in rows) {
        string name = Trim(row.Assignee);
        if (name.Length > 0 && seen.Add(name)) {
          result.Add(name);
        }
      }
      result.Sort(StringComparer.CurrentCultureIgnoreCase);
      return result;
    }

    public static List<string> GetSourceStatusValues(IEnumerable<IssueItem> rows) {
      // Known statuses come first in list order. Other non-empty values follow in default string
      // order.
      HashSet<string> seen = new HashSet<string>(rows.Select(row => Trim(row.Item.SourceStatus).ToLowerInvariant()));
      List<string> result = SourceStatuses.Where(seen.Contains).ToList();
      result.AddRange(seen.Where(status => status.Length > 0 && Array.IndexOf(SourceStatuses, status) < 0)
        .OrderBy(status => status));
      return result;
    }

    /// <summary>
    /// The method stores source.Clone() under the trimmed name. It replaces the first preset with
    /// the same name, ignoring case, or else appends. It returns null for a null list, a null
    /// source or a blank name.
    /// </summary>
    public static ClashFilter UpsertFilter(List<ClashFilter> views, string name, ClashFilter source) {
      string key = Trim(name);
      if (views == null || source == null || key.Length == 0) {
        return null;
      }
      ClashFilter preset = source.Clone();
      preset.Name = key;
      int index = views.FindIndex(view => view != null && string.Equals(Trim(view.Name), key, StringComparison.OrdinalIgnoreCase));
      if (index >= 0) {
        views[index] = preset;
      } else {
        views.Add(preset);
      }
      return preset;
    }

    public static bool RemoveNamedFilter(List<ClashFilter> views, string name) {
      string key = Trim(name);
      // Every preset with that name is removed; the result tells whether any was removed.
      return views != null && key.Length > 0 && views.RemoveAll(view => view != null && string.Equals(Trim(view.Name), key, StringComparison.OrdinalIgnoreCase)) > 0;
    }

    public static ClashFilter CloneUnnamed(ClashFilter view) {
      if (view == null) {
        // A null view yields a fresh default filter.
        return new ClashFilter();
      }
      ClashFilter copy = view.Clone();
      copy.Name = null;
      return copy;
    }

    static string Trim(string value) {
      return (value ?? string.Empty).Trim();
    }
    static bool Same(string a, string b) {
      return string.Equals(Trim(a), Trim(b), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A blank path, or an empty file name, yields the no-file label. If splitting the path fails,
    /// the trimmed path itself is used as the name.
    /// </summary>
    static string SourceName(string path) {
      string value = Trim(path);
      if (value.Length == 0) {
        return StringTable.GetString20();
      }
      try {
        value = System.IO.Path.GetFileNameWithoutExtension(value);
      } catch {
        // the path may carry characters the platform APIs refuse to take apart
      }
      return value.Length > 0 ? value : StringTable.GetString20();
    }

    /// <summary>
    /// A path matches when its file name without extension equals the model name ignoring case; for
    /// example, C:\m\Arch.nwc matches arch.
    /// </summary>
    public static bool FileMatches(string sourcePath, string modelName) {
      if (string.IsNullOrEmpty(sourcePath) || string.IsNullOrEmpty(modelName)) {
        return false;
      }
      return string.Equals(SourceName(sourcePath), modelName, StringComparison.OrdinalIgnoreCase);
    }
  }
}

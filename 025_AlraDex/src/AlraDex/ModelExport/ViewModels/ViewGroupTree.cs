/*
 * Builds a checkbox tree of view groups. The tree makes one node per entry of ViewTypes.All,
 * checked when its key is in the parsed setting, and ToSetting writes the checked keys back. Each
 * node holds a back-reference to the tree. A user toggle on a node raises the node's own change
 * and then calls the tree's Changed, which refreshes AllChecked, CountText and Chosen. The
 * AllChecked setter sets every node quietly and notifies only once.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using AlraDex.ModelExport.Models;
using App;

namespace AlraDex.ModelExport.ViewModels {
  /// <summary>
  /// Чек-бокс «+ Виды» задачи: какие группы спецификаций экспортировать. Состояния — «все»,
  /// «ни одной» и произвольный набор. Развёрнут только при произвольном наборе.
  /// </summary>
  public sealed class ViewGroupTree : INotifyPropertyChanged {
    private bool _isExpanded;

    public ViewGroupTree(string setting) {
      HashSet<string> chosen = ViewTypes.ParseKeys(setting);
      Groups = ViewTypes.All.Select(g => new ViewGroupNode(this, g, chosen.Contains(g.Key))).ToList();
      // Starts expanded only when the saved set is partial, that is, when neither all nor none of
      // the groups is checked.
      _isExpanded = !AllChecked.HasValue;
    }

    public IReadOnlyList<ViewGroupNode> Groups { get; }

    /// <summary>«Все» (true), «ни одной» (false) или произвольный набор (null — тогда TriState).</summary>
    public bool? AllChecked {
      get {
        int n = Groups.Count(g => g.IsChecked);
        return n == 0 ? false : (n == Groups.Count ? (bool?)true : null);
      }
      set {
        // Setting null unchecks every group, the same as setting false.
        bool on = value == true;
        foreach (ViewGroupNode n in Groups) n.SetQuietly(on);
        Changed();
      }
    }

    public bool IsExpanded {
      get => _isExpanded;
      set {
        if (_isExpanded == value) return;
        _isExpanded = value;
        Raise("IsExpanded");
      }
    }

    public string CountText {
      get {
        int n = Groups.Count(g => g.IsChecked);
        // Returns empty when all or none are checked. For example, 3 of 7 checked gives "групп 3
        // из 7".
        return (n == 0 || n == Groups.Count) ? string.Empty : "групп " + n + " из " + Groups.Count;
      }
    }

    public string ToSetting() {
      return ViewTypes.JoinKeys(Groups.Where(g => g.IsChecked).Select(g => g.Key));
    }

    /// <summary>Выбранный набор строкой.</summary>
    public string Chosen {
      get { return ToSetting(); }
    }

    internal void Changed() {
      Raise("AllChecked");
      Raise("CountText");
      Raise("Chosen");
    }

    public event PropertyChangedEventHandler PropertyChanged;

    private void Raise(string name) {
      PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
  }

  public sealed class ViewGroupNode : INotifyPropertyChanged {
    private readonly ViewGroupTree _tree;
    private bool _isChecked;

    internal ViewGroupNode(ViewGroupTree tree, ViewGroup group, bool isChecked) {
      _tree = tree;
      Key = group.Key;
      Title = group.Title;
      _isChecked = isChecked;
    }

    public string Key { get; }
    public string Title { get; }

    public bool IsChecked {
      get => _isChecked;
      set {
        if (_isChecked == value) return;
        _isChecked = value;
        Raise("IsChecked");
        // Tells the tree, so that its aggregate properties refresh for bindings.
        _tree.Changed();
      }
    }

    /// <summary>Для переключения «Все»/«Ни одной» — без пересчёта счётчика по одной группе.</summary>
    internal void SetQuietly(bool value) {
      // Skips the tree notification, because the caller raises Changed once after its loop.
      if (_isChecked == value) return;
      _isChecked = value;
      Raise("IsChecked");
    }

    public event PropertyChangedEventHandler PropertyChanged;

    private void Raise(string name) {
      PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
  }
}

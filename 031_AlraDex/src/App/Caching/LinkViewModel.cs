/*
 * Wraps a LinkItem snapshot for data binding: most properties read straight from the current
 * snapshot or derive display text from it via StringTable, ReportFormatter and LinkStatusCache.
 * UpdateInfo replaces the snapshot and raises one change event covering every property, while the
 * checked flag is held in its own field outside the snapshot.
 */
using System.Collections.Generic;
using System.ComponentModel;
using App.Resources;

namespace App.Caching;

public class LinkViewModel : INotifyPropertyChanged
{
    public override string ToString() => Name ?? string.Empty;

    private bool _isChecked;

    public LinkItem Info { get; private set; }

    public LinkViewModel(LinkItem info)
    {
        Info = info;
    }

    /// <summary>
    /// Updates the bound data from a fresh snapshot. Keeps the checkbox state
    /// so the user's selection survives a refresh. Returns true if anything
    /// changed.
    /// </summary>
    public bool UpdateInfo(LinkItem? fresh)
    {
        if (fresh == null) return false;
        // Returning early here raises no change event when the snapshot differs only in ways
        // IsEquivalentTo ignores.
        if (Info.IsEquivalentTo(fresh)) return false;
        Info = fresh;
        // An empty property name tells WPF-style bindings that all properties changed, so computed
        // ones such as StatusCategory and SearchBlob are re-read too.
        OnPropertyChanged(string.Empty); // notify everything
        return true;
    }

    public string Name => Info.Name;
    public string TypeText => StringTable.GetString162();
    public string StatusLabel => Info.ShownLabel;
    public string TypeWorksetName => Info.TypeWorksetName;
    public string InstanceWorksetName => Info.InstanceWorksetName;

    public string Path => Info.Path;
    public string AttachmentLabel => ReportFormatter.ModeLabel(Info.Attached);
    public string AttachmentHint => ReportFormatter.ModeHint(Info.Attached);
    public string StatusHint => ReportFormatter.ActionLabel(StatusCategory);

    public bool CanUnload => Info.CanUnload;
    public bool CanReload => Info.CanReload;
    public bool CanRepath => Info.CanRepath;
    public bool CanOpenFolder => Info.CanOpenFolder;
    public bool CanLocate => Info.CanLocate;

    public string StatusCategory
        => LinkStatusCache.GetPathLabel(Info.File, Status(Info.Status));
    /// <summary>
    /// NotFound and Invalid share one label; any status not listed falls to the default string.
    /// </summary>
    private static string Status(Autodesk.Revit.DB.LinkedFileStatus s) => s switch
    {
        Autodesk.Revit.DB.LinkedFileStatus.Loaded => StringTable.GetString18(),
        Autodesk.Revit.DB.LinkedFileStatus.NotFound or Autodesk.Revit.DB.LinkedFileStatus.Invalid => StringTable.GetString19(),
        Autodesk.Revit.DB.LinkedFileStatus.Unloaded => StringTable.GetString20(),
        _ => StringTable.GetString21(),
    };

    /// <summary>
    /// Concatenates five fields with the same StringTable string between each pair, giving one text
    /// to search across.
    /// </summary>
    public string SearchBlob =>
        Info.Name + StringTable.GetString163()
        + Info.ShownLabel + StringTable.GetString163()
        + Info.TypeWorksetName + StringTable.GetString163()
        + Info.InstanceWorksetName + StringTable.GetString163()
        + Info.TypeIdText;
    public bool IsChecked
    {
        get => _isChecked;
        // The explicit name overrides CallerMemberName, so the raised event carries the
        // StringTable string rather than the property name.
        set => SetField(ref _isChecked, value, StringTable.GetString42());
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged(string name) =>
        PropertyChanged?.Invoke(this, new(name));
    private bool SetField<T>(ref T field, T value,
        [System.Runtime.CompilerServices.CallerMemberName] string? name = null)
    {
        // Assigning the current value returns false and raises nothing, so redundant sets cause no
        // rebinding.
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(name!);
        return true;
    }
}

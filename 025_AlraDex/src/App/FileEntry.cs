/*
 * Holds one file path plus a check flag and status texts, and raises PropertyChanged through one
 * shared setter whenever any of the four settable properties actually changes.
 */
#nullable enable
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace App;

public class FileEntry: INotifyPropertyChanged
{
    private string? _statusTip;
    /// <summary>
    /// Path is set only in the constructor; a null path prints as an empty string.
    /// </summary>
    public override string ToString() => Path ?? string.Empty;

    public string? Path { get; }

    /// <summary>
    /// New entries start checked.
    /// </summary>
    private bool _isChecked = true;
    private string _status = @"";
    private string _statusCategory = @"";

    public FileEntry(string path)
    {
        Path = path;
    }

    public bool IsChecked
    {
        get => _isChecked;
        set => SetField(ref _isChecked, value);
    }

    public string Status
    {
        get => _status;
        set => SetField(ref _status, value);
    }

    public string? StatusTip
    {
        get => _statusTip;
        set => SetField(ref _statusTip, value);
    }

    public string StatusCategory
    {
        get => _statusCategory;
        set => SetField(ref _statusCategory, value);
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private bool SetField<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        // Setting an equal value, such as the same Status text again, returns false and raises no
        // event.
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        // The name comes from CallerMemberName, so each property setter reports its own name.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        return true;
    }
}

/*
 * Describes a row of mostly read-only state, with change notification inherited from
 * INotifyPropertyChanged.
 */
using System.ComponentModel;

namespace AlraDex.Worksets.Services {

public interface IWorksetRow : INotifyPropertyChanged {
    string Name { get;}
    bool IsOpen { get; }
    bool IsActive { get; }
    /// <summary>
    /// The only member that callers can set.
    /// </summary>
    bool VisibleInNewViews { get; set; }
    string CountText { get; }
    bool HasOwner { get; }
    string Owner { get; }
    bool IsEditable { get;}
    bool HeldByOther { get; }
}

}

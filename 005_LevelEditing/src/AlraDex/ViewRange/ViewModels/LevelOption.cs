/*
 * Models one entry in a plane's level list. The entry is either a fixed choice (linked level,
 * above, below, unlimited), a real Level, or an unknown id, and each comes from its own factory
 * method. Update refreshes the name and elevation only for real levels, and Rename changes only
 * the linked-level caption. Only Display raises PropertyChanged, and ToString returns it, so a
 * list without a template still shows the caption.
 */
using System.ComponentModel;
using Autodesk.Revit.DB;
using LevelEditing;
using LevelKind = LevelEditing.NeighborScope;

namespace AlraDex.ViewRange.ViewModels;

public class LevelOption : INotifyPropertyChanged
{
    private string _display;

    public ElementId Id { get; private set; }
    public LevelKind Kind { get; private set; }
    /// <summary>
    /// Assigning the same text is skipped, so bound lists are not refreshed needlessly; Id, Kind
    /// and AbsElevationMm change without notification.
    /// </summary>
    public string Display { get => _display; private set { if (_display == value) return; _display = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Display))); } }
    public double AbsElevationMm { get; private set; }

    public bool IsUnlimited => Kind == LevelKind.Unlimited;

    public override string ToString() => Display;

    public void Update(Level level)
    {
        // Null and every non-Explicit kind are ignored, so the fixed entries keep their captions.
        if (level == null || Kind != LevelKind.Explicit) return;
        Display = level.Name;
        // Uses the same conversion as Explicit, so an updated entry matches a freshly built one.
        AbsElevationMm = PlanViewHelpers.FromInternalUnits(level.Elevation);
    }

    /// <summary>У связанного уровня имя не в нашем списке, оно из связи.</summary>
    public void Rename(string levelName)
    {
        // Only the Current entry takes a name; other kinds ignore the call.
        if (Kind == LevelKind.Current) Display = CurrentText(levelName);
    }

    /// <summary>
    /// A null or empty name gives the bare caption; "L2" gives "Связанный уровень (L2)".
    /// </summary>
    private static string CurrentText(string levelName)
        => string.IsNullOrEmpty(levelName) ? "Связанный уровень" : "Связанный уровень (" + levelName + ")";

    public static LevelOption Current(string levelName) => new LevelOption
    { Id = PlanViewRange.Current, Kind = LevelKind.Current, Display = CurrentText(levelName) };

    public static LevelOption Above() => new LevelOption
    { Id = PlanViewRange.LevelAbove, Kind = LevelKind.Above, Display = "Уровень выше" };

    public static LevelOption Below() => new LevelOption
    { Id = PlanViewRange.LevelBelow, Kind = LevelKind.Below, Display = "Уровень ниже" };

    public static LevelOption Unlimited() => new LevelOption
    { Id = PlanViewRange.Unlimited, Kind = LevelKind.Unlimited, Display = "Неограниченно" };

    public static LevelOption Explicit(Level level) => new LevelOption
    {
        Id = level.Id,
        Kind = LevelKind.Explicit,
        Display = level.Name,
        AbsElevationMm = PlanViewHelpers.FromInternalUnits(level.Elevation),
    };

    /// <summary>
    /// Keeps the given id even though no Level backs it.
    /// </summary>
    public static LevelOption Unknown(ElementId id) => new LevelOption
    { Id = id, Kind = LevelKind.Unknown, Display = "Как в виде (уровень не найден)" };

    public event PropertyChangedEventHandler PropertyChanged;
}

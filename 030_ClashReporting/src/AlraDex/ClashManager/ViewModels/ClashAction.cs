namespace AlraDex.ClashManager.ViewModels;

/// <summary>Действие над строкой панели управления, для которого показывают схему.</summary>
public enum ClashAction
{
    /// <summary>
    /// None means no hover; ClashPreview then drops the hovered row.
    /// </summary>
    None,
    Show,
    Find
}

namespace RevitElementAudit {

/// <summary>
/// Tables are grouped either by the current selection or by categories.
/// </summary>
public enum GroupingMode {
    Selection,
    Categories
}

}

namespace AlraDex.BatchRename.Views
{
    /// <summary>Where the renamed things are seen in Revit: on a sheet, in the project browser or on a plan.</summary>
    public enum RenameBackdrop
    {
        Sheet,
        Browser,
        Plan
    }

    /// <summary>The picture behind the rename scheme, chosen by the kind of object.</summary>
    public static class RenameScheme
    {
        public static RenameBackdrop BackdropOf(TargetKind kind)
        {
            switch (kind)
            {
                case TargetKind.SheetName:
                case TargetKind.SheetNumber:
                    return RenameBackdrop.Sheet;
                case TargetKind.Levels:
                case TargetKind.Grids:
                case TargetKind.ScopeBoxes:
                    return RenameBackdrop.Plan;
                default:
                    return RenameBackdrop.Browser;
            }
        }
    }
}

namespace AlraDex.BatchRename
{
    /// <summary>The kinds of named things that can be renamed, one per RenameTarget.</summary>
    public enum TargetKind
    {
        SheetName,
        SheetNumber,
        Views,
        ViewTemplates,
        Schedules,
        Legends,
        Families,
        FamilyTypes,
        Levels,
        Grids,
        Materials,
        Groups,
        ViewFilters,
        ScopeBoxes
    }

    /// <summary>What is wrong with a proposed name; the first one found wins.</summary>
    public enum NameProblem
    {
        None,
        Empty,
        BadChars,
        DuplicateInSet,
        TakenInModel
    }

    /// <summary>Where the sequence number goes: before or after the name.</summary>
    public enum NumberPlacement
    {
        Prefix,
        Suffix
    }

    /// <summary>Letter case applied to the name; None keeps it as it is.</summary>
    public enum CaseStyle
    {
        None,
        Upper,
        Lower,
        Sentence,
        Title
    }

    /// <summary>How the find text is matched against the name.</summary>
    public enum MatchMode
    {
        Contains,
        StartsWith,
        EndsWith,
        Exact,
        Mask,
        Regex
    }
}

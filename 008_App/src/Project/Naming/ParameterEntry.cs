/*
 * Rows for a parameter list: ParameterEntry describes one shared parameter and its match against
 * the project, with text for display and search, and CategoryItem pairs a Revit category with its
 * name.
 */
using Autodesk.Revit.DB;

namespace Project.Naming
{
  public class ParameterEntry
  {
    public override string ToString()
    {
      return Name ?? string.Empty;
    }

    public string Group { get; set; }

    public string Name { get; set; }

    public string TypeName { get; set; }

    public System.Guid? Guid { get; set; }

    public string File { get; set; }

    public string Key { get; set; }

    public ParameterMatch Match { get; set; }

    /// <summary>
    /// These and Detail read Match.State, so Match must be set before they are used.
    /// </summary>
    public bool InProject => Match.State == NameAvailability.InProject;

    public bool NameTaken => Match.State == NameAvailability.NameTaken;

    public string Display => Name;

    public string Detail =>
      Group +
      Localization.StringTable.GetString97() +
      TypeName +
      StateText;

    public string SearchBlob => Name + Localization.StringTable.GetString7() + Group + Localization.StringTable.GetString7() + TypeName;

    private string StateText
    {
      get
      {
        switch (Match.State)
        {
          case NameAvailability.InProject:
            // When the project holds the parameter under the same name, or under no recorded name,
            // a fixed text is shown; otherwise the project's name is quoted inside the status.
            return string.IsNullOrEmpty(Match.ProjectName) || System.String.Equals(Match.ProjectName, Name, System.StringComparison.Ordinal)
              ? Localization.StringTable.GetString99()
              : Localization.StringTable.GetString98() +
                Match.ProjectName +
                Localization.StringTable.GetString79();
          case NameAvailability.NameTaken:
            return Localization.StringTable.GetString100();
          default:
            return string.Empty;
        }
      }
    }
  }

  /* A category the current project may bind to. */
  public class CategoryItem
  {
    public override string ToString()
    {
      return Name ?? string.Empty;
    }

    public Category Category { get; set; }

    public string Name { get; set; }
  }
}

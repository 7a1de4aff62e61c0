/*
 * Wraps a shared parameter file opened from a path for one import: ImportParameters constructs it,
 * checks Error, looks definitions up through FindDefinition, then calls Restore and Dispose and
 * copies Left onto its result. Dispose only calls Restore.
 */
using System;
using System.Linq;

using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;

namespace Project.Naming
{
  internal sealed partial class TemporaryParameterFile : IDisposable
  {
    private readonly Application _app;

    private readonly string _path;

    private string _previous;

    private bool _switched;

    public DefinitionFile File { get; private set; }

    public string Error { get; private set; }

    public string Left { get; private set; }

    public ExternalDefinition FindDefinition(Guid? guid, string group, string name)
    {
      if (File == null)
      {
        return null;
      }
      foreach (DefinitionGroup definitionGroup in File.Groups)
      {
        foreach (ExternalDefinition definition in definitionGroup.Definitions.OfType<ExternalDefinition>())
        {
          // With a GUID only the GUID decides, across every group; name and group are compared
          // only when no GUID is given. Definitions whose GUID cannot be read are skipped, and the
          // first match wins.
          if (guid.HasValue)
          {
            Guid value;
            try
            {
              value = definition.GUID;
            }
            catch
            {
              continue;
            }
            if (!(value == guid.Value))
            {
              continue;
            }
            return definition;
          }
          if (string.Equals(definitionGroup.Name, group, StringComparison.Ordinal) && string.Equals(definition.Name, name, StringComparison.Ordinal))
          {
            return definition;
          }
        }
      }
      return null;
    }

    public void Dispose()
    {
      Restore();
    }
  }
}

/*
 * Exports a Revit document to a Navisworks file using options copied from NwcSettings. When asked,
 * it scopes the export to a named non-template 3D view and falls back to the whole model with a
 * warning if no such view exists. Success is judged from the file system: the output file must
 * exist afterwards with a write time newer than before the export. Failures and exceptions come
 * back through the error out-parameter with a false result.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using App.Strings;
using Autodesk.Revit.DB;
using AlraDex.ModelExport.Models;

#nullable disable
namespace App
{
  public static class NavisworksExporter
  {
    public static bool IsExporterAvailable()
    {
      try
      {
        // Any exception from the availability check is reported as unavailable.
        return OptionalFunctionalityUtils.IsNavisworksExporterAvailable();
      }
      catch
      {
        return false;
      }
    }

    public static bool TryExport(
      Document document,
      string folder,
      string fileName,
      NwcSettings settings,
      string viewName,
      out string error)
    {
      error = (string) null;
      try
      {
        NavisworksExportOptions exportOptions1 = new NavisworksExportOptions()
        {
          ExportElementIds = settings.ConvertElementIds,
          ConvertElementProperties = settings.ConvertElementProperties,
          Coordinates = settings.CoordinatesShared ? NavisworksCoordinates.Shared : NavisworksCoordinates.Internal,
          FacetingFactor = settings.FacetingFactor > 0.0 ? settings.FacetingFactor : 1.0,
          ExportUrls = settings.ConvertUrls,
          ConvertLights = settings.ConvertLights,
          ExportRoomAsAttribute = settings.RoomAsAttribute,
          ExportRoomGeometry = settings.ExportRoomGeometry,
          ConvertLinkedCADFormats = settings.ConvertLinkedCad,
          ExportLinks = settings.ExportLinks,
          ExportParts = settings.ExportParts,
          FindMissingMaterials = settings.FindMissingMaterials,
          DivideFileIntoLevels = settings.DivideIntoLevels
        };
        // A null setting takes a table default. The trimmed value is compared ordinally and
        // case-sensitively with two table values; anything else exports no parameters.
        string str = (settings.Parameters ?? StringTable.StringAt124()).Trim();
        if (str == StringTable.StringAt128())
          exportOptions1.Parameters = NavisworksParameters.All;
        else if (str == StringTable.StringAt126())
          exportOptions1.Parameters = NavisworksParameters.Elements;
        else
          exportOptions1.Parameters = NavisworksParameters.None;
        if (settings.ScopeView)
        {
          View3D view3d = NavisworksExporter.FindViewByName(document, viewName);
          if (view3d != null)
          {
            exportOptions1.ExportScope = NavisworksExportScope.View;
            exportOptions1.ViewId = view3d.Id;
          }
          else
          {
            exportOptions1.ExportScope = NavisworksExportScope.Model;
            error = StringTable.GetString609() + viewName + StringTable.GetString616();
          }
        }
        else
          exportOptions1.ExportScope = NavisworksExportScope.Model;
        // The folder is created first so Export and the timestamp checks have a directory to work
        // in.
        Directory.CreateDirectory(folder);
        string path = Path.Combine(folder, fileName + StringTable.GetString499());
        // A missing file is treated as DateTime.MinValue, so any newly created file passes the
        // later comparison.
        DateTime dateTime = File.Exists(path) ? File.GetLastWriteTimeUtc(path) : DateTime.MinValue;
        document.Export(folder, fileName, exportOptions1);
        // An old file left untouched by Export fails this check, which catches exports that
        // silently write nothing.
        if (File.Exists(path) && File.GetLastWriteTimeUtc(path) > dateTime)
          return true;
        // With no earlier warning a generic failure message is used; otherwise a table suffix is
        // appended to the view warning.
        error = string.IsNullOrEmpty(error) ? StringTable.GetString618() : error + StringTable.GetString617();
        return false;
      }
      catch (Exception ex)
      {
        // Any exception replaces error with the result of LabeledValue.A for it.
        error = LabeledValue.A(ex);
        return false;
      }
    }

    internal static View3D FindViewByName(Document document, string viewName)
    {
      string name = viewName;
      if (string.IsNullOrWhiteSpace(name))
        return (View3D) null;
      // Templates are skipped, and the trimmed name is matched case-insensitively. If several
      // views match, the first one in collector order is returned.
      return Enumerable.Cast<View3D>((IEnumerable) new FilteredElementCollector(document).OfClass(typeof (View3D))).FirstOrDefault<View3D>((Func<View3D, bool>) (view => !view.IsTemplate && string.Equals(view.Name, name.Trim(), StringComparison.OrdinalIgnoreCase)));
    }
  }
}

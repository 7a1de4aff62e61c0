/*
 * Defines the ribbon commands for the MEP layout tools. Each concrete command supplies only its
 * TileOperation. The shared Execute hands that operation, together with the active UI document, to
 * a MepToolsWindow opened through TelretiaWindow.Show. Any exception is reported back to Revit as
 * a failed command.
 */
using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using AlraDex.Core;
using AlraDex.Core.Views;
using AlraDex.Mep.Views;
using App.Layout;

namespace AlraDex.Mep.Commands;

public abstract partial class MepCommandBase : IExternalCommand
{
  protected abstract TileOperation Tool { get; }

  /// <summary>Opens the tool's window on the active document.</summary>
  public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
  {
    UIApplication app = commandData.Application;
    try
    {
      // GetType() passes the concrete command type rather than MepCommandBase, and the window is
      // only built when the lambda runs.
      TelretiaWindow.Show(GetType(), app, () => new MepToolsWindow(app.ActiveUIDocument, Tool), null);
      return Result.Succeeded;
    }
    catch (Exception ex)
    {
      // Revit shows the message text to the user when Failed is returned.
      message = RevitErrors.Explain(ex);
      return Result.Failed;
    }
  }
}

/// <summary>
/// Manual mode means Revit opens no transaction for the command, so any model edit must start its
/// own.
/// </summary>
[Transaction(TransactionMode.Manual)]
[Regeneration(RegenerationOption.Manual)]
public class MepAlignCommand : MepCommandBase
{
  protected override TileOperation Tool => TileOperation.Align;
}

[Transaction(TransactionMode.Manual)]
[Regeneration(RegenerationOption.Manual)]
public class MepSplitCommand : MepCommandBase
{
  protected override TileOperation Tool => TileOperation.Split;
}

[Transaction(TransactionMode.Manual)]
[Regeneration(RegenerationOption.Manual)]
public class MepRotateCommand : MepCommandBase
{
  protected override TileOperation Tool => TileOperation.Rotate;
}

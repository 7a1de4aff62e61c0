using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;
using Layout;

namespace AlraDex.Mep.Commands;

public abstract partial class MepCommandBase : IExternalCommand
{
  /// <summary>
  /// Each concrete command only chooses which layout action the shared base runs.
  /// </summary>
  protected abstract LayoutAction Tool { get; }
}

/// <summary>
/// Revit opens no transaction for these commands, so the base must open its own before changing the
/// model.
/// </summary>
[Transaction(TransactionMode.Manual)]
[Regeneration(RegenerationOption.Manual)]
public class MepAlignCommand : MepCommandBase
{
  protected override LayoutAction Tool => LayoutAction.Align;
}

[Transaction(TransactionMode.Manual)]
[Regeneration(RegenerationOption.Manual)]
public class MepSplitCommand : MepCommandBase
{
  protected override LayoutAction Tool => LayoutAction.Split;
}

[Transaction(TransactionMode.Manual)]
[Regeneration(RegenerationOption.Manual)]
public class MepRotateCommand : MepCommandBase
{
  protected override LayoutAction Tool => LayoutAction.Rotate;
}

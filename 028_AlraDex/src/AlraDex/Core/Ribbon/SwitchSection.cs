/*
 * Revit external commands, one per ribbon section, that switch the shown section by calling
 * RibbonLayout.Select. The shared base implements Execute, and each subclass only names its
 * section. Every command is declared read-only with manual regeneration and touches only the
 * ribbon, not the model.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace AlraDex.Core.Ribbon
{
    /// <summary>Команды переключения раздела ленты.</summary>
    public abstract class SwitchSectionCommandBase : IExternalCommand
    {
        /// <summary>
        /// The section this command switches to, supplied by each subclass.
        /// </summary>
        protected abstract RibbonSection Section { get; }

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // Переключатель не меняет модель.
            RibbonLayout.Select(Section);
            // Always reports success. The message and elements are not used.
            return Result.Succeeded;
        }
    }

    [Transaction(TransactionMode.ReadOnly)]
    [Regeneration(RegenerationOption.Manual)]
    public class SwitchToCommonCommand : SwitchSectionCommandBase
    {
        protected override RibbonSection Section { get { return RibbonSection.Common; } }
    }

    [Transaction(TransactionMode.ReadOnly)]
    [Regeneration(RegenerationOption.Manual)]
    public class SwitchToBimCommand : SwitchSectionCommandBase
    {
        protected override RibbonSection Section { get { return RibbonSection.Bim; } }
    }

    [Transaction(TransactionMode.ReadOnly)]
    [Regeneration(RegenerationOption.Manual)]
    public class SwitchToArCommand : SwitchSectionCommandBase
    {
        protected override RibbonSection Section { get { return RibbonSection.Ar; } }
    }

    [Transaction(TransactionMode.ReadOnly)]
    [Regeneration(RegenerationOption.Manual)]
    public class SwitchToKrCommand : SwitchSectionCommandBase
    {
        protected override RibbonSection Section { get { return RibbonSection.Kr; } }
    }

    [Transaction(TransactionMode.ReadOnly)]
    [Regeneration(RegenerationOption.Manual)]
    public class SwitchToIosCommand : SwitchSectionCommandBase
    {
        protected override RibbonSection Section { get { return RibbonSection.Ios; } }
    }
}

/*
 * Adds the parameter tools to the Revit ribbon. Register gets or creates a panel on the given tab
 * and adds one push button for each entry of ToolInfo.All. Each button is bound by its full
 * class-name string to a command in this assembly, and CommandName picks that class from the tool
 * value. Icons are set afterwards, and a failure while drawing them is swallowed, so the button is
 * kept without images.
 */
using AlraDex.Core;
using AlraDex.Core.Ribbon;
using AlraDex.Params.Commands;
using ParamsCore;
using ParamTool = ParamsCore.FillMode;

namespace AlraDex.Params
{
    /// <summary>Working with parameters tab</summary>
    public class ParamsModule : IRibbonModule
    {
        public string Name => "Параметры";

        public int Order => 120;

        /// <summary>One button per parameter tool</summary>
        public void Register(Autodesk.Revit.UI.UIControlledApplication app, string tabName)
        {
            var panel = RibbonHelper.GetOrCreatePanel(app, tabName, "Правка", Core.Ribbon.RibbonSection.Common);
            // The assembly's own path is given to every button, so Revit looks for the command
            // classes in this same DLL.
            var asm = System.Reflection.Assembly.GetExecutingAssembly().Location;

            foreach (var tool in ToolInfo.All)
            {
                // The class-name string must match a type in AlraDex.Params.Commands, or the
                // button only fails when clicked.
                var data = new Autodesk.Revit.UI.PushButtonData(
                    "Params" + tool.Tool, tool.ButtonText, asm,
                    "AlraDex.Params.Commands." + CommandName(tool.Tool))
                {
                    ToolTip = tool.ToolTip,
                    LongDescription = tool.LongDescription
                };
                var button = panel.AddItem(data) as Autodesk.Revit.UI.PushButton;
                // The result of AddItem is cast with as, so icons are set only when a PushButton
                // actually came back.
                if (button != null)
                {
                    try
                    {
                        SetIcons(button, tool.Tool);
                    }
                    catch { }
                }
            }
        }

        // Apart from Register, so that an imaging library that cannot be loaded fails inside the
        // try above rather than when Register itself is compiled.
        private static void SetIcons(Autodesk.Revit.UI.PushButton button, ParamTool tool)
        {
            button.LargeImage = ToolIconFactory.CreateIcon(tool, 32);
            button.Image = ToolIconFactory.CreateIcon(tool, 16);
        }

        private static string CommandName(ParamTool tool)
        {
            switch (tool)
            {
                case ParamTool.Copy: return nameof(CopyValuesCommand);
                case ParamTool.Replace: return nameof(ReplaceCommand);
                case ParamTool.Numbering: return nameof(NumberingCommand);
                // Any tool value other than Copy, Replace or Numbering opens SumCommand.
                default: return nameof(SumCommand);
            }
        }
    }
}

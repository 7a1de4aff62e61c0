using System.Linq;
using Autodesk.Revit.UI;
using AlraDex.Core;
using AlraDex.ViewTools.Models;

namespace AlraDex.ViewTools
{
    public class ViewToolsModule : IRibbonModule
    {
        public string Name => "Виды";
        public int Order => 200;

        public void Register(UIControlledApplication app, string tabName)
        {
            var panel = AlraDex.Core.RibbonHelper.GetOrCreatePanel(app, tabName, "Виды",
                AlraDex.Core.Ribbon.RibbonSection.Common);

            // A button per tool, its command named after it; the internal names come from the tools,
            // since the button texts are hidden strings.
            foreach (ViewToolInfo info in ViewToolInfo.All.Concat(new[] { ViewToolInfo.SectionBoxSettingsInfo }))
            {
                string command = "AlraDex.ViewTools.Commands." + info.Tool + "Command";
                var data = new PushButtonData("ViewTools" + info.Tool, info.ButtonText,
                    System.Reflection.Assembly.GetExecutingAssembly().Location, command)
                {
                    ToolTip = info.ToolTip,
                    LongDescription = info.LongDescription
                };
                var btn = panel.AddItem(data) as PushButton;
                if (btn != null)
                {
                    // Icon failures are swallowed, so the button stays registered without images.
                    try { SetIcons(btn, info.Tool); }
                    catch { }
                }
            }
        }

        // Apart from Register, so that an imaging library that cannot be loaded fails inside the
        // try above rather than when Register itself is compiled.
        private static void SetIcons(PushButton btn, ViewTool tool)
        {
            btn.LargeImage = ViewOrganizer.ViewToolIconRenderer.CreateIcon(tool, 32);
            btn.Image = ViewOrganizer.ViewToolIconRenderer.CreateIcon(tool, 16);
        }
    }
}

/*
 * Ribbon entry for the interior elevations tool, with its name from StringTable and an order value
 * of 250.
 */
using Autodesk.Revit.UI;
using Lookup;
using Planning;

namespace App.WallCutting;

/// <summary>
/// Ribbon entry for the interior elevations tool.
/// </summary>
public class ElevationsRibbonCommand : ChoiceItem
{
    public string Name => StringTable.A();
    public int Order => 250;

    private static void AddButton(RibbonPanel panel, string assemblyPath, FinishAction icon,
        string name, string text, string className, string toolTip, string longDescription)
    {
        PushButtonData data = new(name, text, assemblyPath, className);
        data.ToolTip = toolTip;
        data.LongDescription = longDescription;
        // AddItem's result is cast, giving null when it is not a PushButton, and icons are then
        // skipped; the large image uses the 32-pixel icon, the small one the 16-pixel icon.
        PushButton button = panel.AddItem(data) as PushButton;
        if (button != null)
        {
            try
            {
                button.LargeImage = ToolIcons.CreateIcon(icon, 32);
                button.Image = ToolIcons.CreateIcon(icon, 16);
            }
            catch
            {
                /* image missing - the button stays without an icon */
            }
        }
    }
}

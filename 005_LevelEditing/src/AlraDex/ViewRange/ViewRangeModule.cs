/*
 * Adds the view range button to the ribbon. The button sits on the "Виды" panel of the given tab
 * and starts a command class that is named as a string and found in this assembly. The button also
 * gets a tooltip and a long description. Icons are set last inside a try, and any failure there is
 * swallowed, which leaves the button in place without icons.
 */
using System.Reflection;
using Autodesk.Revit.UI;
using AlraDex.Core;
using AlraDex.Core.Ribbon;
using AlraDex.ViewRange.Assets;

namespace AlraDex.ViewRange;

public class ViewRangeModule : IRibbonModule
{
    public string Name => "Секущий диапазон";
    public int Order => 50;

    public void Register(UIControlledApplication app, string tabName)
    {
        var panel = RibbonHelper.GetOrCreatePanel(app, tabName, "Виды", RibbonSection.Common);
        var assemblyPath = Assembly.GetExecutingAssembly().Location;

        // Revit loads the command by this full type name from assemblyPath, so it must match the
        // command class exactly.
        PushButtonData data = new PushButtonData(
            "ViewRange",
            "Секущий\nдиапазон",
            assemblyPath,
            "AlraDex.ViewRange.Commands.ViewRangeCommand");

        data.ToolTip = "Диапазон текущего плана: уровни и смещения границ с предпросмотром на виде";
        data.LongDescription =
            "Верхняя граница, секущая плоскость, нижняя граница и глубина проецирования: " +
            "списком уровней, полем смещения (можно формулой: =2800-100) и ползунком. " +
            "Результат виден на плане сразу; «Отмена» возвращает всё как было, " +
            "«Принять» оставляет одной операцией отмены. " +
            "Если диапазон задан шаблоном вида, правка уходит в шаблон, окно об этом предупреждает.";

        // `as` gives null if the added item is not a PushButton, and in that case the icons are
        // skipped.
        PushButton button = panel.AddItem(data) as PushButton;
        if (button != null)
        {
            try
            {
                // Any exception from creating the icons is swallowed, so registration still
                // finishes.
                SetIcons(button);
            }
            catch
            {
            }
        }
    }

    // Apart from Register, so that an imaging library that cannot be loaded fails inside the try
    // above rather than when Register itself is compiled.
    private static void SetIcons(PushButton button)
    {
        button.LargeImage = ViewRangeIcon.Create(32);
        button.Image = ViewRangeIcon.Create(16);
    }
}

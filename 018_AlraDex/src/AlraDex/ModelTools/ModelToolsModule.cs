using Autodesk.Revit.UI;
using AlraDex.Core;
using AlraDex.Core.Ribbon;
using AlraDex.ModelTools.ViewModels;
using ModelTool = App.Ribbon.WorkStage;
using App.Ribbon;

namespace AlraDex.ModelTools;

/// <summary>
/// Ribbon module that puts three model-tool buttons on the shared "Координация" panel; Order
/// decides its place among other modules.
/// </summary>
public class ModelToolsModule : IRibbonModule
{
    public string Name => "Инструменты модели";
    public int Order => 190;

    public void Register(UIControlledApplication app, string tabName)
    {
        // The panel is looked up or created, so other modules registering the same panel name
        // share it instead of adding a duplicate.
        var panel = RibbonHelper.GetOrCreatePanel(app, tabName, "Координация", RibbonSection.Bim);
        var asmPath = System.Reflection.Assembly.GetExecutingAssembly().Location;

        Add(panel, asmPath, ModelTool.Cleanup, "Очистка\nмодели", "CleanupCommand",
            "Удалить то, что накопилось: вставки CAD, виды не на листах, неиспользуемые фильтры",
            "Показывает, что накопилось в модели: вставки CAD, виды не на листах, неиспользуемые фильтры и шаблоны видов, группы без экземпляров. "
            + "Удаляется только отмеченное, каждая группа отдельно: неудача одной не отменяет остальные.");

        Add(panel, asmPath, ModelTool.Phase, "Стадия", "PhaseCommand",
            "Проставить стадию создания выделенным элементам",
            "Проставляет выбранную стадию создания всем выделенным элементам. "
            + "У части категорий стадии нет, такие элементы пропускаются: это свойство категории, а не ошибка.");

        Add(panel, asmPath, ModelTool.Join, "Соединить\nэлементы", "JoinCommand",
            "Соединить или разъединить геометрию выделенных элементов",
            "Соединяет или разъединяет геометрию выделенных элементов попарно. "
            + "Перебор идёт по всем парам, поэтому за раз стоит брать десятки элементов, а не сотни.");
    }

    /// <summary>
    /// Builds one push button whose class name is "AlraDex.ModelTools." plus command, so command
    /// must match a command class in this assembly.
    /// </summary>
    private static void Add(RibbonPanel panel, string asmPath, ModelTool tool, string text,
        string command, string toolTip, string description)
    {
        // The internal name is "ModelTools" plus the tool enum name, e.g. "ModelToolsCleanup",
        // which keeps the three buttons distinct on the panel.
        var data = new PushButtonData("ModelTools" + tool, text, asmPath, "AlraDex.ModelTools." + command)
        {
            ToolTip = toolTip,
            LongDescription = description,
        };

        // Icons are set only when AddItem returns a PushButton; any other result leaves the button
        // without images.
        if (panel.AddItem(data) is PushButton button)
        {
            // Icon failures are swallowed so a broken image never stops the button from being
            // registered.
            try
            {
                SetIcons(button, tool);
            }
            catch { /* иконка это украшение, без неё кнопка всё равно работает */ }
        }
    }

    // Apart from Add, so that an imaging library that cannot be loaded fails inside the try above
    // rather than when Add itself is compiled.
    private static void SetIcons(PushButton button, ModelTool tool)
    {
        button.LargeImage = ToolIconFactory.GetIcon(tool, 32);
        button.Image = ToolIconFactory.GetIcon(tool, 16);
    }
}

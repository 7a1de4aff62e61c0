using Autodesk.Revit.UI;
using AlraDex.Core;
using AlraDex.Core.Ribbon;

namespace AlraDex.CommandSearch
{
    /// <summary>
    /// Ribbon module: registers the command palette's button on the «Правка» panel. The button is enabled
    /// without a model, as the palette opens without one.
    /// </summary>
    public class CommandSearchModule : IRibbonModule
    {
        public string Name => "Поиск команд";
        public int Order => 300;

        public void Register(UIControlledApplication app, string tabName)
        {
            var panel = RibbonHelper.GetOrCreatePanel(app, tabName, "Правка", RibbonSection.Common);

            // The class names must match the full names of the command and its availability class.
            var data = new PushButtonData(
                "CommandSearch",
                "Поиск\nкоманд",
                System.Reflection.Assembly.GetExecutingAssembly().Location,
                "AlraDex.CommandSearch.Commands.CommandSearchCommand")
            {
                AvailabilityClassName = typeof(Commands.AlwaysAvailable).FullName,
                ToolTip = "Найти команду AlraDex по словам из названия или подсказки и запустить",
                LongDescription = "Все слова запроса ищутся в названии, панели, разделе и подсказке команды. "
                    + "Стрелки выбирают, Enter или двойной щелчок запускают, Esc закрывает."
            };

            var button = panel.AddItem(data) as PushButton;
            if (button != null)
            {
                // A failed icon leaves a text-only button instead of stopping the registration.
                try
                {
                    SetIcons(button);
                }
                catch { }
            }
        }

        // Apart from Register, so that an imaging library that cannot be loaded fails inside the
        // try above rather than when Register itself is compiled.
        private static void SetIcons(PushButton button)
        {
            button.LargeImage = Icons.SearchIconFactory.CreateIcon(32);
            button.Image = Icons.SearchIconFactory.CreateIcon(16);
        }
    }
}

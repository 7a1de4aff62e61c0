using System.IO;
using System.Reflection;
using Autodesk.Revit.UI;
using AlraDex.Core;
using AlraDex.Core.Ribbon;

namespace AlraDex.Worksets
{
    /// <summary>
    /// Пакетное создание и переименование рабочих наборов, видимость в новых видах
    /// и перенос элементов в набор по выделению или по категориям.
    /// </summary>
    public class WorksetsModule : IRibbonModule
    {
        public string Name { get { return "Рабочие наборы"; } }
        /// <summary>
        /// Position among the other ribbon modules; the value only matters relative to their Order
        /// values.
        /// </summary>
        public int Order { get { return 180; } }
        
        public void Register(UIControlledApplication app, string tabName)
        {
            // The panel is shared by name, so several modules can place buttons on the same
            // "Координация" panel.
            RibbonPanel panel = RibbonHelper.GetOrCreatePanel(app, tabName, "Координация", RibbonSection.Bim);
            string asmPath = Assembly.GetExecutingAssembly().Location;
            
            // The class name string must match the command type exactly, or Revit fails to find
            // the command when the button is clicked.
            PushButtonData data = new PushButtonData(
                "Worksets",
                "Рабочие\nнаборы",
                asmPath,
                "AlraDex.Worksets.Commands.WorksetsCommand");
            data.ToolTip = "Пакетное создание и переименование рабочих наборов, перенос элементов";
            data.LongDescription =
                "Создание списком, переименование прямо в списке, удаление с переносом элементов, " +
                "видимость в новых видах и перенос элементов в набор: по выделению или по категориям.";
            
            PushButtonData dataForAdd = data;
            PushButton btn = panel.AddItem(dataForAdd) as PushButton;
            // AddItem may return a different item type; without a PushButton there is nothing to
            // attach icons to.
            if (btn == null) return;
            
            // Icon failures are swallowed so a missing image never stops the button from
            // registering.
            try
            {
                SetIcons(btn);
            }
            catch { }
        }

        // Apart from Register, so that an imaging library that cannot be loaded fails inside the
        // try above rather than when Register itself is compiled.
        private static void SetIcons(PushButton btn)
        {
            btn.LargeImage = AlraDex.Worksets.Assets.WorksetsIcon.Create(32);
            btn.Image = AlraDex.Worksets.Assets.WorksetsIcon.Create(16);
        }
    }
}

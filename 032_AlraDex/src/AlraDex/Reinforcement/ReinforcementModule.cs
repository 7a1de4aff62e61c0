/*
 * Registers the "Армирование" panel with two push buttons: one for bars and ties in columns and
 * beams, one for meshes in slabs and walls. Register gets or creates the panel through
 * RibbonHelper under the KR section, using Name as its title. It then calls Add once per button
 * with the path of the running assembly and the full name of the command class to launch. Add
 * builds the button data, adds it to the panel, and then tries to attach icons drawn by RebarIcons
 * for the given InterpolationMode. If the icons fail, the button stays on the panel without
 * images.
 */
using App.Rebar;
using System.IO;
using System.Reflection;
using Autodesk.Revit.UI;
using AlraDex.Core;
using AlraDex.Core.Ribbon;
using AlraDex.Reinforcement.Assets;
using AlraDex.Reinforcement.Models;

namespace AlraDex.Reinforcement
{
    /// <summary>
    /// Регистрация «Армирования» в ленте: кнопки для колонн и балок, для плит и стен.
    /// </summary>
    public class ReinforcementModule : IRibbonModule
    {
        public string Name { get { return "Армирование"; } }

        public int Order { get { return 270; } }

        public void Register(UIControlledApplication app, string tabName)
        {
            RibbonPanel panel = RibbonHelper.GetOrCreatePanel(app, tabName, Name, RibbonSection.Kr);
            // PushButtonData loads the command class from this path, so both command names below
            // must be types inside this same assembly.
            string asm = Assembly.GetExecutingAssembly().Location;

            // The "\n" in the label splits it over two lines on the large button, and the
            // InterpolationMode argument is used only to pick the icon.
            Add(panel, asm, InterpolationMode.Linear, "RebarLinear", "Колонны\nи балки",
                "AlraDex.Reinforcement.Commands.LinearRebarCommand",
                "Продольные стержни и хомуты в колоннах и балках",
                "Раскладывает продольную арматуру по периметру сечения и хомуты с шагом, " +
                "с зоной сгущения у краёв. Сечение читается из геометрии в собственных осях " +
                "элемента, поэтому повёрнутые колонны армируются правильно. Поддерживаются " +
                "прямоугольное и круглое сечения: в круглом стержни встают по окружности с " +
                "равным шагом. Диаметры, шаги и защитный слой задаются в окне. Непригодные " +
                "элементы помечаются в списке причиной отказа.");

            Add(panel, asm, InterpolationMode.Area, "RebarArea", "Плиты\nи стены",
                "AlraDex.Reinforcement.Commands.AreaRebarCommand",
                "Сетки в плитах, фундаментных плитах и стенах",
                "Создаёт штатное армирование по площади: Revit держит сетку в границах " +
                "хозяина и переживает изменение его контура. Основное направление берётся " +
                "у самого элемента: вдоль стены или вдоль длинной стороны плиты, а у наклонной " +
                "плиты по уклону, как армируют лестничный марш. Шаги и число слоёв задаются в окне. " +
                "Штатный элемент «Лестница» основанием для арматуры быть не может: марш моделируют " +
                "наклонной плитой.");
        }

        private static void Add(RibbonPanel panel, string asmPath, InterpolationMode target,
            string name, string text, string command, string toolTip, string description)
        {
            PushButtonData data = new PushButtonData(name, text, asmPath, command);
            data.ToolTip = toolTip;
            data.LongDescription = description;

            // AddItem returns a general RibbonItem, so the "as" cast yields null for anything
            // other than a PushButton, and then no icons are set.
            PushButton btn = panel.AddItem(data) as PushButton;
            if (btn != null)
            {
                // Any exception from drawing the icons is swallowed here, so a failure in imaging
                // leaves a working button with no picture instead of breaking the whole ribbon
                // registration.
                try
                {
                    SetIcons(btn, target);
                }
                catch { }
            }
        }

        // Apart from Add, so that an imaging library that cannot be loaded fails inside the try
        // above rather than when Add itself is compiled.
        private static void SetIcons(PushButton btn, InterpolationMode target)
        {
            // The same drawing is made at 32 px for the large button image and at 16 px for the
            // small one.
            btn.LargeImage = RebarIcons.Create(target, 32);
            btn.Image = RebarIcons.Create(target, 16);
        }
    }
}

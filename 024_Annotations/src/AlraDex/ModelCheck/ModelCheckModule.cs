/*
 * Adds one ribbon button for each entry in CheckInfo.All. The mirrored check goes on the
 * "Проверка" panel in the Ar section, and every other kind goes on the same-titled panel in the
 * Bim section. Each button launches a command class in this assembly, chosen by CommandName from
 * the check's kind. Icons are attached afterwards, and a failure there is tolerated.
 */
using Autodesk.Revit.UI;
using AlraDex.Core;
using AlraDex.ModelCheck.Commands;
using AlraDex.ModelCheck.Models;
using System.Reflection;

namespace AlraDex.ModelCheck
{
    public class ModelCheckModule : IRibbonModule
    {
        public string Name { get { return "Проверки модели"; } }
        public int Order { get { return 230; } }

        public void Register(UIControlledApplication app, string tabName)
        {
            var diag = RibbonHelper.GetOrCreatePanel(app, tabName, "Проверка", AlraDex.Core.Ribbon.RibbonSection.Bim);
            var extras = RibbonHelper.GetOrCreatePanel(app, tabName, "Проверка", AlraDex.Core.Ribbon.RibbonSection.Ar);
            string path = Assembly.GetExecutingAssembly().Location;
            foreach (CheckInfo check in CheckInfo.All)
            {
                var panel = check.Kind == CheckKind.Mirrored ? extras : diag;
                // The button name is "ModelCheck" plus the enum name, e.g. ModelCheckDuplicates,
                // so names stay distinct only while each kind appears once in the list.
                var data = new PushButtonData("ModelCheck" + check.Kind, check.ButtonText, path, "AlraDex.ModelCheck.Commands." + CommandName(check.Kind))
                {
                    ToolTip = check.ToolTip,
                    LongDescription = check.LongDescription
                };
                // The cast yields null if the added item is not a PushButton, and then icons are
                // skipped.
                var button = panel.AddItem(data) as PushButton;
                if (button != null)
                {
                    // Icon errors are swallowed, so the button keeps working with text only.
                    try
                    {
                        SetIcons(button, check.Kind);
                    }
                    catch { }
                }
            }
        }

        // Apart from Register, so that an imaging library that cannot be loaded fails inside the
        // try above rather than when Register itself is compiled.
        private static void SetIcons(PushButton button, CheckKind kind)
        {
            button.LargeImage = Assets.ModelCheckIcons.Create(kind, 32);
            button.Image = Assets.ModelCheckIcons.Create(kind, 16);
        }

        private static string CommandName(CheckKind kind)
        {
            switch (kind)
            {
                case CheckKind.Duplicates: return "DuplicatesCommand";
                case CheckKind.Mirrored: return "MirroredCommand";
                case CheckKind.NoMark: return "NoMarkCommand";
                // Any kind without its own case, including a newly added one, opens
                // WarningsCommand.
                default: return "WarningsCommand";
            }
        }
    }
}

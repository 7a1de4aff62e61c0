/*
 * Registers three push buttons on the Revit ribbon. Each one is bound to a command class in this
 * same assembly. Two go on a panel in the common section and one on a panel in the BIM section.
 * Add builds each button's data with a tooltip and a long description, then attaches icons through
 * SetIcons. Icon errors are swallowed, so a button still appears without images.
 */
using System.Reflection;
using Autodesk.Revit.UI;
using AlraDex.Core;
using AlraDex.Core.Ribbon;
using AlraDex.ViewFilters.Assets;
using AlraDex.ViewFilters.Commands;
using AlraDex.ViewFilters.ViewModels;

namespace AlraDex.ViewFilters;

public class ViewFiltersModule : IRibbonModule
{
	public string Name => "Фильтры и переопределения";

	public int Order => 80;

	public void Register(UIControlledApplication app, string tabName)
	{
		RibbonPanel panel = RibbonHelper.GetOrCreatePanel(app, tabName, "Виды", RibbonSection.Common);
		// Revit loads each button's command from this file path, so the command classes must be
		// compiled into the same assembly.
		string text = Assembly.GetExecutingAssembly().Location;
		// The command argument is a full type name string, so it must match the command class's
		// namespace and name exactly. The FilterTool value picks which icon is drawn.
		Add(panel, text, "ViewFilters", "Фильтры\nвидов", "AlraDex.ViewFilters.Commands.ViewFiltersCommand", ViewModels.FilterTool.Filters, "Какие фильтры заведены, где применены, куда применить", "Фильтры заводятся в диалоге одного вида и оттуда же применяются: по одному виду за раз. В модели их набирается несколько десятков, половина не применена нигде, а вопрос «на каких видах живёт этот фильтр» штатно не решается вовсе. Здесь у каждого фильтра видно число видов, справа: список видов и шаблонов с отметкой «применён»: отметил нужные и применил или снял разом. Шаблоны показаны наравне с видами и помечены: у вида, сидящего на шаблоне, набор фильтров берётся из шаблона, и править надо шаблон, иначе Revit просто откажет без объяснений.");
		Add(panel, text, "GraphicOverrides", "Переопре-\nделения", "AlraDex.ViewFilters.Commands.OverridesCommand", ViewModels.FilterTool.Overrides, "Личные переопределения графики на активном виде: найти и снять", "Переопределение, назначенное отдельному элементу (правый клик → «Переопределить в виде» → «Элемент»), нигде не перечислено: ни в свойствах вида, ни в диспетчере. Полупрозрачная стена или красная труба на чужом виде находится только перебором. Команда собирает все такие элементы активного вида и пишет, что именно у каждого переопределено: цвет линий, вес, штриховка, полутон, прозрачность. Отмеченное можно показать в модели или сбросить разом.");
		// This button goes on a different panel, fetched or created in the BIM section, unlike the
		// two above that share the common-section panel.
		Add(RibbonHelper.GetOrCreatePanel(app, tabName, "Проверка", RibbonSection.Bim), text, "HiddenElements", "Скрытые\nэлементы", "AlraDex.ViewFilters.Commands.HiddenElementsCommand", ViewModels.FilterTool.Hidden, "Что скрыто на активном виде поштучно", "Показывает элементы, скрытые на активном виде по одному: через «Скрыть при просмотре → Элементы». У такого скрытия нет ни списка, ни галочки в свойствах вида, и штатно найти его можно только режимом «Показать скрытые элементы». Скрытые категории, фильтры, рабочие наборы, подрезка видом и временное скрытие сюда не попадают: у них свои списки и свои окна. Отмеченное показывается в модели или возвращается на вид.");
	}

	private static void Add(RibbonPanel panel, string asmPath, string name, string text, string command, FilterTool tool, string tip, string description)
	{
		// The `as` cast yields null if AddItem returns something other than a PushButton. Icons
		// are then skipped.
		PushButton pushButton = panel.AddItem(new PushButtonData(name, text, asmPath, command)
		{
			ToolTip = tip,
			LongDescription = description,
		}) as PushButton;
		if (pushButton != null)
		{
			// Any exception from drawing or assigning icons is discarded, so the button stays
			// registered but has no images.
			try
			{
				SetIcons(pushButton, tool);
			}
			catch
			{
			}
		}
	}

	// Apart from Add, so that an imaging library that cannot be loaded fails inside the try above
	// rather than when Add itself is compiled.
	private static void SetIcons(PushButton pushButton, FilterTool tool)
	{
		// The same tool value is drawn twice: 32 pixels for the large image and 16 for the small
		// one.
		pushButton.LargeImage = ViewFilterIcons.Create(tool, 32);
		pushButton.Image = ViewFilterIcons.Create(tool, 16);
	}
}

/*
 * Adds a push button for a paint tool to a ribbon panel, bound to its command class by name and
 * given icons drawn for that tool.
 */
using System.Windows;
using Colorizing;
using Autodesk.Revit.UI;
using Strings;
namespace Colorizing
{
	public class RibbonApplication : IAppModule
	{
		public string Name => StringTable.StringEntry0();

		public int Order => 70;

		private static void AddButton(RibbonPanel panel, string assemblyPath, PaintTool tool, string text, string toolTip, string longDescription, string className)
		{
			// The button's internal name is a fixed prefix plus the tool, so each tool needs a
			// distinct value within a panel.
			PushButtonData pushButtonData = new PushButtonData(StringTable.StringEntry14() + tool, text, assemblyPath, StringTable.StringEntry15() + className)
			{
				ToolTip = toolTip,
				LongDescription = longDescription
			};
			PushButton pushButton = panel.AddItem(pushButtonData) as PushButton;
			if (pushButton == null)
			{
				return;
			}
			// Icon rendering errors are swallowed, so the button stays on the ribbon without
			// images.
			try
			{
				pushButton.LargeImage = IconRenderer.RenderIcon(tool, 32);
				pushButton.Image = IconRenderer.RenderIcon(tool, 16);
			}
			catch
			{
			}
		}
	}
}

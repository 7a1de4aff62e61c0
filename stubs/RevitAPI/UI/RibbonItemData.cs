// Stand-in for Revit's API: a plain in-memory model, not Revit.
// What an add-in gives a panel to make a ribbon item; the panel copies it into the item it makes.
using System.Windows.Media;

namespace Autodesk.Revit.UI
{
    public abstract class RibbonItemData
    {
        protected RibbonItemData(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public string Text { get; set; }

        public string ToolTip { get; set; }

        public string LongDescription { get; set; }

        public ImageSource ToolTipImage { get; set; }
    }

    public abstract class ButtonData : RibbonItemData
    {
        protected ButtonData(string name, string text)
            : base(name)
        {
            Text = text;
        }

        public ImageSource Image { get; set; }

        public ImageSource LargeImage { get; set; }
    }

    /// <summary>A button that runs an external command class of an assembly.</summary>
    public class PushButtonData : ButtonData
    {
        public PushButtonData(string name, string text, string assemblyName, string className)
            : base(name, text)
        {
            AssemblyName = assemblyName;
            ClassName = className;
        }

        public string AssemblyName { get; set; }

        public string ClassName { get; set; }

        public string AvailabilityClassName { get; set; }
    }

    public class PulldownButtonData : ButtonData
    {
        public PulldownButtonData(string name, string text)
            : base(name, text)
        {
        }
    }

    public class TextBoxData : RibbonItemData
    {
        public TextBoxData(string name)
            : base(name)
        {
        }

        public ImageSource Image { get; set; }
    }
}

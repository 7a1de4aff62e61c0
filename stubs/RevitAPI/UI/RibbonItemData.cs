// Stand-in for Revit's API: a plain in-memory model, not Revit.
// What an add-in gives a panel to make a ribbon item; the panel copies it into the item it makes.
// Images are kept in object fields, so that a ribbon without images runs where WPF does not.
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
    }

    public abstract class ButtonData : RibbonItemData
    {
        internal object ImageValue;
        internal object LargeImageValue;

        protected ButtonData(string name, string text)
            : base(name)
        {
            Text = text;
        }

        public ImageSource Image { get => (ImageSource)ImageValue; set => ImageValue = value; }

        public ImageSource LargeImage { get => (ImageSource)LargeImageValue; set => LargeImageValue = value; }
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
        internal object ImageValue;

        public TextBoxData(string name)
            : base(name)
        {
        }

        public ImageSource Image { get => (ImageSource)ImageValue; set => ImageValue = value; }
    }
}

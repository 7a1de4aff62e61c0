// Stand-in for Revit's API: a plain in-memory model, not Revit.
using System;
using System.Collections.Generic;
using System.Windows.Media;
using Autodesk.Revit.UI.Events;

namespace Autodesk.Revit.UI
{
    /// <summary>An item placed on a ribbon panel.</summary>
    public abstract class RibbonItem
    {
        protected RibbonItem(RibbonItemData data)
        {
            Name = data.Name;
            ItemText = data.Text;
            ToolTip = data.ToolTip;
            LongDescription = data.LongDescription;
                    }

        public string Name { get; }

        public string ItemText { get; set; }

        public string ToolTip { get; set; }

        public string LongDescription { get; set; }

        public bool Visible { get; set; } = true;

        public bool Enabled { get; set; } = true;
    }

    public abstract class RibbonButton : RibbonItem
    {
        private object _image;
        private object _largeImage;

        protected RibbonButton(ButtonData data)
            : base(data)
        {
            _image = data.ImageValue;
            _largeImage = data.LargeImageValue;
        }

        public ImageSource Image { get => (ImageSource)_image; set => _image = value; }

        public ImageSource LargeImage { get => (ImageSource)_largeImage; set => _largeImage = value; }
    }

    /// <summary>A button that runs its command class.</summary>
    public class PushButton : RibbonButton
    {
        public PushButton(PushButtonData data)
            : base(data)
        {
            AssemblyName = data.AssemblyName;
            ClassName = data.ClassName;
            AvailabilityClassName = data.AvailabilityClassName;
        }

        public string AssemblyName { get; }

        public string ClassName { get; }

        public string AvailabilityClassName { get; set; }
    }

    /// <summary>A button that opens a list of push buttons.</summary>
    public class PulldownButton : RibbonButton
    {
        private readonly List<RibbonItem> _items = new List<RibbonItem>();

        public PulldownButton(PulldownButtonData data)
            : base(data)
        {
        }

        public PushButton AddPushButton(PushButtonData data)
        {
            var button = new PushButton(data);
            _items.Add(button);
            return button;
        }

        public IList<RibbonItem> GetItems() => new List<RibbonItem>(_items);
    }

    /// <summary>A text field on the ribbon.</summary>
    public class TextBox : RibbonItem
    {
        private object _image;

        public TextBox(TextBoxData data)
            : base(data)
        {
            _image = data.ImageValue;
        }

        public ImageSource Image { get => (ImageSource)_image; set => _image = value; }

        public object Value { get; set; }

        public string PromptText { get; set; }

        public double Width { get; set; }

        public bool SelectTextOnFocus { get; set; }

        public bool ShowImageAsButton { get; set; }

        public event EventHandler<TextBoxEnterPressedEventArgs> EnterPressed;
    }
}

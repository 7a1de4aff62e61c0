// Stand-in for Revit's API: a plain in-memory model, not Revit.
using System;
using System.Collections.Generic;
using System.Windows.Media;
using Autodesk.Revit.UI.Events;

namespace Autodesk.Revit.UI
{
    public enum RibbonItemType
    {
        PushButton,
        PulldownButton,
        SplitButton,
        ToggleButton,
        RadioButtonGroup,
        ComboBoxMember,
        ComboBox,
        TextBox,
    }

    /// <summary>An item placed on a ribbon panel.</summary>
    public abstract class RibbonItem
    {
        protected RibbonItem(RibbonItemData data, RibbonItemType type)
        {
            Name = data.Name;
            ItemText = data.Text;
            ToolTip = data.ToolTip;
            LongDescription = data.LongDescription;
            ItemType = type;
        }

        public string Name { get; }

        public string ItemText { get; set; }

        public string ToolTip { get; set; }

        public string LongDescription { get; set; }

        public RibbonItemType ItemType { get; }

        public bool Visible { get; set; } = true;

        public bool Enabled { get; set; } = true;
    }

    public abstract class RibbonButton : RibbonItem
    {
        protected RibbonButton(ButtonData data, RibbonItemType type)
            : base(data, type)
        {
            Image = data.Image;
            LargeImage = data.LargeImage;
        }

        public ImageSource Image { get; set; }

        public ImageSource LargeImage { get; set; }
    }

    /// <summary>A button that runs its command class.</summary>
    public class PushButton : RibbonButton
    {
        public PushButton(PushButtonData data)
            : base(data, RibbonItemType.PushButton)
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
            : base(data, RibbonItemType.PulldownButton)
        {
        }

        public PushButton AddPushButton(PushButtonData data)
        {
            var button = new PushButton(data);
            _items.Add(button);
            return button;
        }

        public void AddSeparator()
        {
        }

        public IList<RibbonItem> GetItems() => new List<RibbonItem>(_items);
    }

    /// <summary>A text field on the ribbon.</summary>
    public class TextBox : RibbonItem
    {
        public TextBox(TextBoxData data)
            : base(data, RibbonItemType.TextBox)
        {
            Image = data.Image;
        }

        public ImageSource Image { get; set; }

        public object Value { get; set; }

        public string PromptText { get; set; }

        public double Width { get; set; }

        public bool SelectTextOnFocus { get; set; }

        public bool ShowImageAsButton { get; set; }

        public event EventHandler<TextBoxEnterPressedEventArgs> EnterPressed;

        /// <summary>Host-side: the user typed text and pressed Enter.</summary>
        public void PressEnter(string text, UIApplication application)
        {
            Value = text;
            EnterPressed?.Invoke(this, new TextBoxEnterPressedEventArgs(application));
        }
    }
}

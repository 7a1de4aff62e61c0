// Stand-in for Revit's API: a plain in-memory model, not Revit.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.UI
{
    /// <summary>A panel of a ribbon tab: items in the order they were added.</summary>
    public class RibbonPanel
    {
        private readonly List<RibbonItem> _items = new List<RibbonItem>();

        private readonly string _tab;

        internal RibbonPanel(string tab, string name)
        {
            _tab = tab;
            Name = name;
            Title = name;
        }

        public string Name { get; }

        public string Title { get; set; }

        public bool Visible { get; set; } = true;

        public bool Enabled { get; set; } = true;

        /// <summary>Index in the item list where the slide-out part begins; -1 when there is none.</summary>
        public int SlideOutStart { get; private set; } = -1;

        public RibbonItem AddItem(RibbonItemData data)
        {
            RibbonItem item = Make(data);
            _items.Add(item);
            return item;
        }

        public IList<RibbonItem> AddStackedItems(RibbonItemData first, RibbonItemData second)
        {
            return Stack(first, second);
        }

        public IList<RibbonItem> AddStackedItems(RibbonItemData first, RibbonItemData second, RibbonItemData third)
        {
            return Stack(first, second, third);
        }

        public void AddSlideOut()
        {
            if (SlideOutStart >= 0)
            {
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The panel already has a slide-out.");
            }

            SlideOutStart = _items.Count;
        }

        public IList<RibbonItem> GetItems() => new List<RibbonItem>(_items);

        private IList<RibbonItem> Stack(params RibbonItemData[] data)
        {
            List<RibbonItem> items = data.Select(Make).ToList();
            _items.AddRange(items);
            return items;
        }

        private RibbonItem Make(RibbonItemData data)
        {
            if (data == null)
            {
                throw new Autodesk.Revit.Exceptions.ArgumentNullException(nameof(data));
            }

            if (_items.Any(i => i.Name == data.Name))
            {
                throw new Autodesk.Revit.Exceptions.ArgumentException("An item named " + data.Name + " is already on the panel.");
            }

            RevitCommandId.Register("CustomCtrl_%CustomCtrl_%" + _tab + "%" + Name + "%" + data.Name);
            switch (data)
            {
                case PushButtonData push: return new PushButton(push);
                case PulldownButtonData pulldown: return new PulldownButton(pulldown);
                case TextBoxData text: return new TextBox(text);
                default: throw new Autodesk.Revit.Exceptions.ArgumentException("This kind of item is not supported.");
            }
        }
    }
}

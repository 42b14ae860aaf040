// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
using System.Collections.Generic;

namespace Autodesk.Revit.UI
{
    /// <summary>A panel of a ribbon tab; the stand-in records the items placed on it, in order.</summary>
    public class RibbonPanel
    {
        private readonly List<RibbonItem> _items = new List<RibbonItem>();

        internal RibbonPanel(string name) { Name = name; Title = name; }

        public string Name { get; }
        public string Title { get; set; }
        public bool Enabled { get; set; } = true;
        public bool Visible { get; set; } = true;

        public RibbonItem AddItem(RibbonItemData itemData)
        {
            var item = RibbonItem.Create(itemData);
            _items.Add(item);
            return item;
        }

        public IList<RibbonItem> AddStackedItems(RibbonItemData item1, RibbonItemData item2) =>
            AddStacked(item1, item2);

        public IList<RibbonItem> AddStackedItems(RibbonItemData item1, RibbonItemData item2, RibbonItemData item3) =>
            AddStacked(item1, item2, item3);

        private IList<RibbonItem> AddStacked(params RibbonItemData[] data)
        {
            var made = new List<RibbonItem>();
            foreach (var d in data) made.Add(AddItem(d));
            return made;
        }

        public void AddSeparator() { }

        public void AddSlideOut() { }

        public IList<RibbonItem> GetItems() => _items.AsReadOnly();
    }
}

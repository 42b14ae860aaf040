// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.UI
{
    /// <summary>An item placed on the ribbon; the stand-in keeps the data it was made from.</summary>
    public class RibbonItem
    {
        internal RibbonItem(RibbonItemData data)
        {
            Name = data.Name;
            ToolTip = data.ToolTip;
            LongDescription = data.LongDescription;
            ItemText = (data as ButtonData)?.Text;
        }

        public string Name { get; }
        public string ItemText { get; set; }
        public string ToolTip { get; set; }
        public string LongDescription { get; set; }
        public bool Enabled { get; set; } = true;
        public bool Visible { get; set; } = true;

        internal static RibbonItem Create(RibbonItemData data)
        {
            if (data is PushButtonData push) return new PushButton(push);
            if (data is PulldownButtonData pulldown) return new PulldownButton(pulldown);
            return new RibbonItem(data);
        }
    }
}

// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.UI
{
    /// <summary>What a ribbon item is made from. Images are kept untyped so the stand-in loads where WPF does not.</summary>
    public abstract class RibbonItemData
    {
        private object _toolTipImage;

        protected RibbonItemData(string name) { Name = name; }

        public string Name { get; }
        public string ToolTip { get; set; }
        public string LongDescription { get; set; }
        public System.Windows.Media.ImageSource ToolTipImage { get => (System.Windows.Media.ImageSource)_toolTipImage; set => _toolTipImage = value; }
        public ContextualHelp ContextualHelp { get; private set; }
        public void SetContextualHelp(ContextualHelp contextualHelp) => ContextualHelp = contextualHelp;
    }
}

// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.UI
{
    public abstract class ButtonData : RibbonItemData
    {
        private object _image;
        private object _largeImage;

        protected ButtonData(string name, string text) : base(name) { Text = text; }

        public string Text { get; set; }
        public System.Windows.Media.ImageSource Image { get => (System.Windows.Media.ImageSource)_image; set => _image = value; }
        public System.Windows.Media.ImageSource LargeImage { get => (System.Windows.Media.ImageSource)_largeImage; set => _largeImage = value; }
    }
}

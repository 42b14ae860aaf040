// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
using System.Linq;

using Autodesk.Revit.DB.Visual;

namespace Autodesk.Revit.DB
{
    public class AppearanceAssetElement : Element
    {
        public Asset RenderingAsset { get; set; } = new Asset();
        public Asset GetRenderingAsset() => RenderingAsset;
        public static AppearanceAssetElement Create(Document document, string name, Asset asset) => document.Add(new AppearanceAssetElement { Name = name, RenderingAsset = asset });
        public static AppearanceAssetElement GetAppearanceAssetElementByName(Document document, string name) =>
        new FilteredElementCollector(document).OfClass(typeof(AppearanceAssetElement)).Cast<AppearanceAssetElement>().FirstOrDefault(a => a.Name == name);
        /// <summary>
        /// The copy shares its source's Asset object, so edits reach both; in Revit the duplicate
        /// holds its own asset.
        /// </summary>
        public AppearanceAssetElement Duplicate(string name) => Document.Add(new AppearanceAssetElement { Name = name, RenderingAsset = RenderingAsset });
    }
}

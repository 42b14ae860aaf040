// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
using Autodesk.Revit.DB.Visual;

namespace Autodesk.Revit.DB
{
    /// <summary>Stand-in: edits the rendering asset of an appearance element in memory.</summary>
    public class AppearanceAssetEditScope : System.IDisposable
    {
        private readonly Document _document;
        public AppearanceAssetEditScope(Document document) { _document = document; }
        public Asset Start(ElementId assetElementId) => (_document.GetElement(assetElementId) as AppearanceAssetElement)?.GetRenderingAsset() ?? new Asset();
        public void Commit(bool updateRenderingAsset) { }
        public void Cancel() { }
        public void Dispose() { }
    }
}

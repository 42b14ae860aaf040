// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    public class RenderingSettings
    {
        private RenderingImageExposureSettings _exposure = new RenderingImageExposureSettings();
        public LightingSource LightingSource { get; set; }
        public RenderingImageExposureSettings GetRenderingImageExposureSettings() => _exposure;
        public void SetRenderingImageExposureSettings(RenderingImageExposureSettings exposure) => _exposure = exposure;
    }
}

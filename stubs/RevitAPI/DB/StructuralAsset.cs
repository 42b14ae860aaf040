// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    public class StructuralAsset
    {
        public StructuralAssetClass StructuralAssetClass { get; set; }
        public XYZ YoungModulus { get; set; } = XYZ.Zero;
        public XYZ PoissonRatio { get; set; } = XYZ.Zero;
        public double Density { get; set; }
        public double ConcreteCompression { get; set; }
        public double MinimumYieldStress { get; set; }
    }
}

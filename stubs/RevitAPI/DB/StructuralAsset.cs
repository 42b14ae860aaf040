// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    public class StructuralAsset
    {
        /// <summary>Concrete compressive strength in internal units.</summary>
        public double ConcreteCompression { get; set; }
    }
}

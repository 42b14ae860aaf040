// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    public class ReferenceWithContext
    {
        public ReferenceWithContext(Reference reference, double proximity) { Reference = reference; Proximity = proximity; }
        public Reference Reference { get; }
        public double Proximity { get; }
        public Reference GetReference() => Reference;
    }
}

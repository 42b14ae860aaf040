// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    public class ReferenceWithContext
    {
        public ReferenceWithContext(Reference reference, double proximity) { _reference = reference; Proximity = proximity; }
        private readonly Reference _reference;
        public double Proximity { get; }
        public Reference GetReference() => _reference;
    }
}

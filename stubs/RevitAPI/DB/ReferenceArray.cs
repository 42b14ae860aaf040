// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    public class ReferenceArray : System.Collections.Generic.List<Reference>
    {
        public int Size => Count;
        public void Append(Reference reference) => Add(reference);
    }
}

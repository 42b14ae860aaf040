// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    public class ModelCurveArray : System.Collections.Generic.List<ModelCurve>
    {
        public int Size => Count;
    }
}

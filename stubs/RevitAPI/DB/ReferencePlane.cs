// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    public class ReferencePlane : DatumPlane
    {
        public Reference GetReference() => new Reference(this);
        public XYZ BubbleEnd { get; set; }
        public XYZ FreeEnd { get; set; }
        public XYZ Normal { get; set; }
    }
}

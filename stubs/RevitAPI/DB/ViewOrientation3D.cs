// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    public class ViewOrientation3D
    {
        public ViewOrientation3D(XYZ eyePosition, XYZ upDirection, XYZ forwardDirection) { EyePosition = eyePosition; UpDirection = upDirection; ForwardDirection = forwardDirection; }
        public XYZ EyePosition { get; set; }
        public XYZ UpDirection { get; set; }
        public XYZ ForwardDirection { get; set; }
    }
}

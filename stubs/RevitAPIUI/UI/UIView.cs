// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI
{
    /// <summary>An open view window; zooming is the host's work.</summary>
    public class UIView
    {
        public ElementId ViewId { get; set; }
        public IList<XYZ> GetZoomCorners() => new List<XYZ>();
        public void ZoomAndCenterRectangle(XYZ viewCorner1, XYZ viewCorner2) { }
        public void ZoomToFit() { }
    }
}

// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
using System;
using Autodesk.Revit.UI.Events;

namespace Autodesk.Revit.UI
{
    /// <summary>The host session as a command sees it.</summary>
    public class UIApplication
    {
        public UIApplication(Autodesk.Revit.ApplicationServices.Application application) { Application = application; }
        public Autodesk.Revit.ApplicationServices.Application Application { get; }
        public UIDocument ActiveUIDocument { get; set; }
        public IntPtr MainWindowHandle => IntPtr.Zero;
        public event EventHandler<IdlingEventArgs> Idling;
        public event EventHandler<ViewActivatedEventArgs> ViewActivated;
        /// <summary>Stand-in: the host's ribbon is not reachable from a command here; no panels.</summary>
        public System.Collections.Generic.List<RibbonPanel> GetRibbonPanels(string tabName) => new System.Collections.Generic.List<RibbonPanel>();
    }
}

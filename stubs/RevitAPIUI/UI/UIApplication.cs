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
        /// <summary>Opens the model as the active one; the stand-in opens no file and refuses a missing one.</summary>
        public UIDocument OpenAndActivateDocument(string fileName) { if (!System.IO.File.Exists(fileName)) throw new System.IO.FileNotFoundException(fileName); return ActiveUIDocument = new UIDocument(new Autodesk.Revit.DB.Document { PathName = fileName }); }
        public IntPtr MainWindowHandle => IntPtr.Zero;
        public event EventHandler<IdlingEventArgs> Idling;
        public event EventHandler<ViewActivatedEventArgs> ViewActivated;
        /// <summary>Stand-in: the host's ribbon is not reachable from a command here; no panels.</summary>
        public System.Collections.Generic.List<RibbonPanel> GetRibbonPanels(string tabName) => new System.Collections.Generic.List<RibbonPanel>();
    }
}

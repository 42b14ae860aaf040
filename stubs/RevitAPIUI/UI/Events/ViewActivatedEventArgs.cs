// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.UI.Events
{
    public class ViewActivatedEventArgs : System.EventArgs
    {
        public Autodesk.Revit.DB.Document Document { get; set; }
        public Autodesk.Revit.DB.View CurrentActiveView { get; set; }
    }
}

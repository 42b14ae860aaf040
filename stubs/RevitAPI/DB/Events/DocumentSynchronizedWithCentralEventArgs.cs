// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB.Events
{
    public class DocumentSynchronizedWithCentralEventArgs : System.EventArgs
    {
        public Document Document { get; set; }
        public RevitAPIEventStatus Status { get; set; }
    }
}

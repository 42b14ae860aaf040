// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB.Events
{
    public class DocumentOpeningEventArgs : System.EventArgs
    {
        public string PathName { get; set; } = string.Empty;
        public DocumentType DocumentType { get; set; }
        public bool Cancellable { get; set; } = true;
        public bool IsCancelled { get; private set; }
        public void Cancel() => IsCancelled = true;
    }
}

// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB.Events
{
    public class FailuresProcessingEventArgs : System.EventArgs
    {
        public FailuresAccessor FailuresAccessor { get; set; } = new FailuresAccessor();
        public FailuresAccessor GetFailuresAccessor() => FailuresAccessor;
        public FailureProcessingResult ProcessingResult { get; private set; }
        public void SetProcessingResult(FailureProcessingResult result) => ProcessingResult = result;
    }
}

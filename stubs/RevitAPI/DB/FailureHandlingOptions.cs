// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    public class FailureHandlingOptions
    {
        public FailureHandlingOptions SetFailuresPreprocessor(IFailuresPreprocessor preprocessor) => this;
        public FailureHandlingOptions SetClearAfterRollback(bool clear) => this;
        public FailureHandlingOptions SetForcedModalHandling(bool value) => this;
    }
}

// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public class FailureMessage
    {
        public FailureMessage(string description, ICollection<ElementId> failingElements) { _description = description; _failing = failingElements; }
        private readonly string _description;
        private readonly ICollection<ElementId> _failing;
        private FailureSeverity _severity = FailureSeverity.Warning;
        public FailureSeverity GetSeverity() => _severity;
        public string GetDescriptionText() => _description;
        public ICollection<ElementId> GetFailingElements() => _failing;
    }
}

// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public class PhaseFilter : Element
    {
        private readonly Dictionary<ElementOnPhaseStatus, PhaseStatusPresentation> _presentations = new Dictionary<ElementOnPhaseStatus, PhaseStatusPresentation>();

        public PhaseStatusPresentation GetPhaseStatusPresentation(ElementOnPhaseStatus status)
            => _presentations.TryGetValue(status, out var p) ? p : PhaseStatusPresentation.DontShow;

        public void SetPhaseStatusPresentation(ElementOnPhaseStatus status, PhaseStatusPresentation presentation)
            => _presentations[status] = presentation;
    }
}

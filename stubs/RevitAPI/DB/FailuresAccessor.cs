// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// DeleteElements does nothing here, whereas Revit deletes the given elements.
    /// </summary>
    public class FailuresAccessor
    {
        private readonly List<FailureMessageAccessor> _messages = new List<FailureMessageAccessor>();
        public IList<FailureMessageAccessor> GetFailureMessages() => _messages;
        public void DeleteWarning(FailureMessageAccessor failure) => _messages.Remove(failure);
        public void DeleteAllWarnings() => _messages.RemoveAll(m => m.GetSeverity() == FailureSeverity.Warning);
        public void ResolveFailure(FailureMessageAccessor failure) => _messages.Remove(failure);
        public void DeleteElements(IList<ElementId> ids) { }
        public Document Document { get; set; }
        public Document GetDocument() => Document;
    }
}

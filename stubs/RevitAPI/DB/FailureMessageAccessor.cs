// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    /// <summary>
    /// SetCurrentResolutionType accepts any type here, while Revit rejects one the failure has no
    /// resolution for.
    /// </summary>
    public class FailureMessageAccessor
    {
        public FailureSeverity Severity { get; set; }
        public string Description { get; set; } = string.Empty;
        public bool Resolvable { get; set; }
        public FailureSeverity GetSeverity() => Severity;
        public string GetDescriptionText() => Description;
        public bool HasResolutions() => Resolvable;
        public FailureResolutionType CurrentResolutionType { get; set; }
        public FailureResolutionType GetCurrentResolutionType() => CurrentResolutionType;
        public System.Collections.Generic.ICollection<ElementId> FailingElementIds { get; set; } = new System.Collections.Generic.List<ElementId>();
        public System.Collections.Generic.List<FailureResolutionType> ResolutionTypes { get; } = new System.Collections.Generic.List<FailureResolutionType>();
        public void SetCurrentResolutionType(FailureResolutionType resolutionType) => CurrentResolutionType = resolutionType;
        public bool HasResolutionOfType(FailureResolutionType type) => ResolutionTypes.Contains(type);
        public System.Collections.Generic.ICollection<ElementId> GetFailingElementIds() => FailingElementIds;
    }
}

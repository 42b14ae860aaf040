// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
using System;

namespace Autodesk.Revit.UI
{
    /// <summary>Stand-in: the host would call the handler later in its API context; Raise only records the request.</summary>
    public class ExternalEvent : IDisposable
    {
        private ExternalEvent(IExternalEventHandler handler) { Handler = handler; }
        public IExternalEventHandler Handler { get; }
        public bool IsPending { get; private set; }
        public static ExternalEvent Create(IExternalEventHandler handler) => new ExternalEvent(handler);
        public ExternalEventRequest Raise() { IsPending = true; return ExternalEventRequest.Accepted; }
        public void Dispose() { }
    }
}

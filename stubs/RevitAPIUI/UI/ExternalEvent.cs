// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.UI
{
    /// <summary>
    /// Stand-in: the host calls the handler later in its API context; Raise records the request and
    /// RunPending is that later call.
    /// </summary>
    public class ExternalEvent : IDisposable
    {
        private static readonly List<ExternalEvent> Raised = new List<ExternalEvent>();
        private ExternalEvent(IExternalEventHandler handler) { Handler = handler; }
        public IExternalEventHandler Handler { get; }
        public bool IsPending { get; private set; }
        public static ExternalEvent Create(IExternalEventHandler handler) => new ExternalEvent(handler);
        public ExternalEventRequest Raise() { lock (Raised) { IsPending = true; if (!Raised.Contains(this)) Raised.Add(this); } return ExternalEventRequest.Accepted; }

        /// <summary>Stand-in for the host's idle time: runs the raised handlers on the calling thread; returns how many ran.</summary>
        public static int RunPending(UIApplication app)
        {
            ExternalEvent[] run;
            lock (Raised) { run = Raised.ToArray(); Raised.Clear(); foreach (var e in run) e.IsPending = false; }
            foreach (var e in run) e.Handler.Execute(app);
            return run.Length;
        }
        public void Dispose() { }
    }
}

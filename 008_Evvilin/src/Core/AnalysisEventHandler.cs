/*
 * Stores the inputs for a column split analysis and raises a Revit external event, so the work can
 * run later inside Revit's API context. SetExternalEvent must be called first; otherwise the
 * null-conditional skips Raise and nothing is queued.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.UI;
using App.Resources;

namespace Core
{
    public partial class AnalysisEventHandler : IExternalEventHandler
    {
        private ExternalEvent _externalEvent;
        private ColumnSplitter _engine;
        private List<ColumnSplitInfo> _analysisResults;
        private bool _tagNewPieces;
        private Action<ColumnAnalysisResult> _onCompleted;
        private Action<string> _onError;

        public void SetExternalEvent(ExternalEvent externalEvent)
        {
            _externalEvent = externalEvent;
        }

        public void BeginAnalysis(ColumnSplitter engine, List<ColumnSplitInfo> results, bool tagNewPieces, Action<ColumnAnalysisResult> onCompleted, Action<string> onError)
        {
            // Each call overwrites these fields, so a second request made before the event runs
            // replaces the first one's inputs and callbacks.
            _engine = engine;
            _analysisResults = results;
            _tagNewPieces = tagNewPieces;
            _onCompleted = onCompleted;
            _onError = onError;

            Logger2.LogInfo(ResourceStrings.GetString285());

            _externalEvent?.Raise();
        }

        public string GetName()
        {
            return ResourceStrings.GetString290();
        }
    }
}

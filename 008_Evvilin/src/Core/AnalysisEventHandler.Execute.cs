/*
 * Runs the column split that BeginAnalysis queued, now inside Revit's API context, and hands the
 * totals or the error text back to the window.
 */
using System;
using Autodesk.Revit.UI;

namespace Core
{
    public partial class AnalysisEventHandler
    {
        public void Execute(UIApplication app)
        {
            if (_engine == null || _analysisResults == null) return;
            try
            {
                ColumnAnalysisResult resultado = _engine.SplitColumns(_analysisResults, _tagNewPieces);
                _onCompleted?.Invoke(resultado);
            }
            catch (Exception ex)
            {
                Logger2.LogError(nameof(AnalysisEventHandler), ex);
                _onError?.Invoke(ex.Message);
            }
        }
    }
}

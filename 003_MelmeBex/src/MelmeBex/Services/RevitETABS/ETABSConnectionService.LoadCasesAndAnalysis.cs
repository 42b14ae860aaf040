/*
 * Reads load case and combination names from the connected analysis model, refreshes its view and
 * runs its analysis, all through late-bound COM calls on the shared _sapModel field. Every method
 * except RefreshView first calls EnsureConnected, so a model must already be set. A return code of
 * 0 counts as success; any other code or a caught exception yields an empty array or false.
 */
using System;
using MelmeBex.Helpers.RevitETABS;

namespace MelmeBex.Services.RevitETABS
{
    public sealed partial class ETABSConnectionService : IETABSConnection
    {
        public string[] GetLoadCaseNames()
        {
            EnsureConnected();
            try
            {
                int numberNames = 0;
                string[] names = Array.Empty<string>();
                dynamic model = _sapModel!;
                // The program fills both ref arguments, and names is returned only when the code
                // is 0.
                var ret = model.LoadCases.GetNameList(ref numberNames, ref names);
                if (ret == 0) return names;
                return Array.Empty<string>();
            }
            catch { return Array.Empty<string>(); }
        }

        public string[] GetLoadCombinationNames()
        {
            EnsureConnected();
            try
            {
                int numberNames = 0;
                string[] names = Array.Empty<string>();
                dynamic model = _sapModel!;
                var ret = model.RespCombo.GetNameList(ref numberNames, ref names);
                if (ret == 0) return names;
                return Array.Empty<string>();
            }
            catch { return Array.Empty<string>(); }
        }

        public void RefreshView()
        {
            try
            {
                // No EnsureConnected here: with no model this returns silently, and failures are
                // only logged.
                dynamic? model = _sapModel;
                if (model == null) return;
                model.View.RefreshView(0, false);
            }
            catch (Exception ex)
            {
                Diagnostics2.ErrorLogger.LogException("RevitETABS", "ETABSConnectionService.RefreshView", ex);
            }
        }

        public bool RunAnalysis()
        {
            EnsureConnected();
            try
            {
                dynamic model = _sapModel!;
                // Returns true only when the call returns 0.
                return model.Analyze.RunAnalysis() == 0;
            }
            catch (Exception ex)
            {
                RevitETABSLogger.Error($"RunAnalysis error: {ex.Message}");
                return false;
            }
        }

        private void EnsureConnected()
        {
            // This throws outside the callers' try blocks, so it reaches them instead of becoming
            // an empty result.
            if (_sapModel == null)
                throw new InvalidOperationException($"Not connected to {_producto.Nombre}. Call Connect() first.");
        }
    }
}

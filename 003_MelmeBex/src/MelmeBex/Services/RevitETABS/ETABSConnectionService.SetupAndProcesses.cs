/*
 * SetupResults clears the output selection and marks one name, RestaurarUnidades writes a saved
 * unit code back to _sapModel when disposed, and RunningPids lazily reads process ids for
 * _producto.Proceso.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace MelmeBex.Services.RevitETABS
{
    public sealed partial class ETABSConnectionService : IETABSConnection, IDisposable
    {
        private void SetupResults(String loadCase)
        {
            UsarUnidadesSI();

            // Clearing first leaves only loadCase selected, so names chosen by earlier calls don't
            // mix into the results.
            _sapModel.Results.Setup.DeselectAllCasesAndCombosForOutput();

            // Intentar configurar como Load Case
            try
            {
                // Case and combination are tried in separate try blocks, so a failure of one is
                // logged and the other still runs.
                _sapModel.Results.Setup.SetCaseSelectedForOutput(loadCase);
            }
            catch (Exception exComb) { Diagnostics2.ErrorLogger.LogException("RevitETABS", "ETABSConnectionService.SetupResults", exComb); }

            // Tambien seleccionarlo como combinacion
            try
            {
                _sapModel.Results.Setup.SetComboSelectedForOutput(loadCase);
            }
            catch (Exception exCaso) { Diagnostics2.ErrorLogger.LogException("RevitETABS", "ETABSConnectionService.SetupResults", exCaso); }
        }

        public void Dispose()
        {
            // _disposed is set before Disconnect, so a second Dispose returns at once even if
            // Disconnect threw.
            if (_disposed) return;
            _disposed = true;
            Disconnect();
        }

        #region Configuracion de transporte / comparacion

        private static readonly String[] Catalogos = { "AISC16.xml", "AISC15.xml", "AISC14.xml", "Euro.xml", "BSShapes2006.xml", "AISC16.pro", "AISC15.pro", "AISC14.pro", "Sections8.pro", "Euro.pro" };

        /// <summary>
        /// Keeps the unit code read before a change and writes it back in Dispose, so a using block
        /// restores it on any exit.
        /// </summary>
        private sealed class RestaurarUnidades : IDisposable
        {
            private readonly ETABSConnectionService _dueno;
            private readonly Int32 _previas;

            public RestaurarUnidades(ETABSConnectionService dueno, Int32 previas)
            {
                _dueno = dueno;
                _previas = previas;
            }

            public void Dispose()
            {
                // Skips restoring when the saved code is not positive or is 6, or when _sapModel
                // is null.
                if (_previas <= 0 || _previas == 6 || _dueno._sapModel == null) return;
                try { _dueno._sapModel.SetPresentUnits(_previas); }
                catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("RevitETABS", "ETABSConnectionService.RestaurarUnidades", ex); }
            }
        }

        /// <summary>
        /// As an iterator, the process lookup runs only when enumeration starts; if it throws, the
        /// sequence is empty.
        /// </summary>
        private IEnumerable<Int32> RunningPids()
        {
            Int32[] pids;
            try
            {
                pids = Array.ConvertAll(Process.GetProcessesByName(_producto.Proceso), delegate (Process p) { return p.Id; });
            }
            catch { yield break; }
            foreach (Int32 pid in pids) yield return pid;
        }
        #endregion
    }
}

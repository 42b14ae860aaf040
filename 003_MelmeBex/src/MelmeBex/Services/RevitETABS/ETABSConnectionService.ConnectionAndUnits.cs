/*
 * Keeps the live COM connection in _sapModel and _etabsObject, which every method here reads and
 * Disconnect clears. Calls go through dynamic late binding, and a status of 0 means success.
 * UnidadesSI belongs in a using block, with the units it read before switching handed to the
 * returned RestaurarUnidades.
 */
using MelmeBex.Helpers.RevitETABS;
using System;
using System.Linq;

namespace MelmeBex.Services.RevitETABS
{
    public sealed partial class ETABSConnectionService : IETABSConnection, IDisposable
    {
        // ── Model availability ────────────────────────────────────────────────

        public bool AsegurarModelo()
        {
            // Returns true only when a blank model was created here; false means one already
            // existed, there is no connection, or a call failed.
            if (_sapModel is null) return false;
            try
            {
                int nItems = 0;
                string[] names = Array.Empty<string>();
                // At least one coordinate system from a successful call counts as an open model; a
                // nonzero status or zero names falls through to creating one.
                int ret = ((dynamic)_sapModel).CoordSys.GetNameList(ref nItems, ref names);
                if (ret == 0 && nItems > 0) return false;

                ((dynamic)_sapModel).InitializeNewModel(6);
                ((dynamic)_sapModel).File.NewBlank();
                // Refreshes cached model details to describe the new blank model.
                ReadModelInfo();
                RevitETABSLogger.Info($"{_producto.Nombre} no tenía modelo: se creó uno en blanco.");
                return true;
            }
            catch (Exception ex)
            {
                RevitETABSLogger.Warn($"AsegurarModelo: {ex.Message}");
                return false;
            }
        }

        // ── Connection lifecycle ──────────────────────────────────────────────

        public void Disconnect()
        {
            try
            {
                // The model handle is released before the application object.
                if (_sapModel != null)
                {
                    RevitETABSLogger.Info($"Disconnecting from {_producto.Nombre}");
                    Liberar(_sapModel);
                    _sapModel = null;
                }

                if (_etabsObject != null)
                {
                    Liberar(_etabsObject);
                    _etabsObject = null;
                }

                VersionString = string.Empty;
                ModelPath = string.Empty;
                // Makes released runtime wrappers finalize now rather than later.
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }
            catch (Exception ex)
            {
                // Errors are logged, not rethrown.
                RevitETABSLogger.Error($"[RevitETABS] Disconnect error: {ex.Message}", ex);
            }
        }

        // ── Health check ──────────────────────────────────────────────────────

        public bool Ping()
        {
            try
            {
                if (_sapModel == null) return false;
                string ver = string.Empty;
                double api = 0;
                // Any exception also yields false.
                return ((dynamic)_sapModel).GetVersion(ref ver, ref api) == 0;
            }
            catch
            {
                return false;
            }
        }

        // ── SI units ──────────────────────────────────────────────────────────

        public IDisposable UnidadesSI()
        {
            // Stays -1 when not connected or the read fails, and is still passed on.
            int unidadesAntes = -1;
            try
            {
                if (_sapModel != null)
                    unidadesAntes = (int)((dynamic)_sapModel).GetPresentUnits();
            }
            catch (Exception ex)
            {
                RevitETABSLogger.Warn("GetPresentUnits error: " + ex.Message);
            }

            // The result is ignored, so the restorer is returned even if switching failed.
            UsarUnidadesSI();
            return new RestaurarUnidades(this, unidadesAntes);
        }

        private bool UsarUnidadesSI()
        {
            try
            {
                if (_sapModel == null) return false;

                int ret = (int)((dynamic)_sapModel).SetPresentUnits(6);

                return ret == 0;
            }
            catch (Exception ex)
            {
                RevitETABSLogger.Error("SetPresentUnits error: " + ex.Message);
                return false;
            }
        }
    }
}

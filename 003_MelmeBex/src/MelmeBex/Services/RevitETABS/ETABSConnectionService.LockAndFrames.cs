/*
 * Wraps a late-bound COM model held in the shared _sapModel field to check and clear its lock, add
 * frame members by coordinates, and reconnect existing frames to new end points. AddFrame and
 * ModifyFrame call EnsureConnected before touching the model, while the lock members only test the
 * field for null. A return code of zero means success. Errors are logged and returned as false or
 * an empty string instead of being thrown.
 */
using System;
using MelmeBex.Helpers.RevitETABS;

namespace MelmeBex.Services.RevitETABS
{
    /// <summary>
    /// Conexión COM late-bound a ETABS.
    /// </summary>
    public sealed partial class ETABSConnectionService : IETABSConnection, IDisposable
    {
        public bool ModeloBloqueado
        {
            get
            {
                // A null model and a failed COM call both read as unlocked, so callers cannot tell
                // an unlocked model from an unreachable one.
                try { return _sapModel != null && ((bool)_sapModel.GetModelIsLocked()); }
                catch { return false; }
            }
        }

        public bool Desbloquear()
        {
            try
            {
                // A null model returns false without logging; otherwise only a return code of 0
                // counts as unlocked.
                return _sapModel != null && ((int)_sapModel.SetModelIsLocked(false)) == 0;
            }
            catch (Exception ex)
            {
                RevitETABSLogger.Error("SetModelIsLocked error: " + ex.Message);
                return false;
            }
        }

        // ---------------------------------------------------------------
        // AddFrame — via AddByCoord. Si falla con el userName pedido,
        // reintenta sin userName.
        // ---------------------------------------------------------------
        public string AddFrame(
            double x1, double y1, double z1,
            double x2, double y2, double z2,
            string sectionName, string userName)
        {
            EnsureConnected();
            try
            {
                string name = string.Empty;
                int ret = _sapModel.FrameObj.AddByCoord(
                    x1, y1, z1, x2, y2, z2, ref name, sectionName,
                    userName ?? string.Empty, "Global");
                // The retry runs only when a non-empty user name was requested, and name is reset
                // so the second call fills it again.
                if (ret != 0 && !string.IsNullOrEmpty(userName))
                {
                    // Retry sin userName
                    name = string.Empty;
                    ret = _sapModel.FrameObj.AddByCoord(
                        x1, y1, z1, x2, y2, z2, ref name, sectionName, string.Empty, "Global");
                }
                if (ret != 0)
                {
                    RevitETABSLogger.Error(string.Format("AddFrame falló: ret={0}", ret));
                    return string.Empty;
                }
                // After a retry, name holds the label assigned without userName, so it can differ
                // from the requested name.
                return name;
            }
            catch (Exception ex)
            {
                RevitETABSLogger.Error("AddFrame error: " + ex.Message);
                return string.Empty;
            }
        }

        public bool ModifyFrame(string label, double x1, double y1, double z1, double x2, double y2, double z2)
        {
            EnsureConnected();
            try
            {
                string pI = Punto(x1, y1, z1);
                string pJ = Punto(x2, y2, z2);
                // Both points are created before this check, so if only one succeeds it stays in
                // the model.
                if (pI.Length == 0 || pJ.Length == 0) return false;
                return _sapModel.EditFrame.ChangeConnectivity(label, pI, pJ) == 0;
            }
            catch (Exception ex)
            {
                RevitETABSLogger.Error("ModifyFrame '" + label + "' error: " + ex.Message);
                return false;
            }
        }

        // ---------------------------------------------------------------
        // Helpers
        // ---------------------------------------------------------------
        private string Punto(double x, double y, double z)
        {
            string name = string.Empty;
            // An empty label here makes ModifyFrame stop before changing connectivity.
            return _sapModel.PointObj.AddCartesian(x, y, z, ref name, string.Empty, "Global") == 0 ? name : string.Empty;
        }
    }
}

/*
 * The two-argument Cerrar: commits a transaction and reports success only when it ends Committed;
 * any other outcome is logged, and a failed Commit rolls back what was started.
 */
using Autodesk.Revit.DB;

namespace RalnoVan.Helpers
{
    internal static partial class CierreDeTransaccion
    {
        internal static bool Cerrar(Transaction tx, string donde)
        {
            if (tx == null) return false;
            try
            {
                TransactionStatus estado = tx.Commit();
                if (estado == TransactionStatus.Committed) return true;
                Log.Warn(donde + ": la transaccion termino en " + estado + ", no se guardo nada.");
                return false;
            }
            catch (Exception ex)
            {
                Log.Error(donde + ": fallo al confirmar la transaccion", ex);
                try { if (tx.HasStarted() && !tx.HasEnded()) tx.RollBack(); }
                catch (Exception ex2) { Log.Error(donde + ": fallo al deshacer", ex2); }
                return false;
            }
        }
    }
}

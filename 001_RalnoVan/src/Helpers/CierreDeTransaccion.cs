/*
 * Closes a transaction that placed rebar. It runs the placement's pre-commit step first and marks
 * the placement confirmed only after the two-argument Cerrar succeeds.
 */
using Autodesk.Revit.DB;

namespace RalnoVan.Helpers
{
    /// <summary>
    /// Cierre de una transacción donde SÍ se crean elementos.
    ///
    /// El orden no es negociable: lo que la colocación necesita registrar se
    /// hace ANTES del <c>Commit()</c>, y la colocación se da por confirmada
    /// sólo si la transacción se cerró bien.
    /// </summary>
    internal static partial class CierreDeTransaccion
    {
        internal static bool Cerrar(Transaction tx, string donde,
                                    ColocacionDeAcero colocacion)
        {
            // The pre-commit step runs only on a live transaction; an unstarted or ended
            // transaction skips it but still goes through Cerrar.
            if (tx.HasStarted() && !tx.HasEnded())
                colocacion.AntesDeConfirmar();

            if (!Cerrar(tx, donde)) return false;

            colocacion.Confirmada();
            return true;
        }
    }
}

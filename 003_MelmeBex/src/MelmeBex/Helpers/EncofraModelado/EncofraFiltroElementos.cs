/*
 * Filters picks so only elements of the chosen category are accepted, either directly in the host
 * document or inside a linked model when links are enabled. It also commits a transaction and
 * reports success only when the status is Committed. The filter gets its category list once, from
 * the constructor, and uses it in both callbacks. The commit helper logs every other outcome and
 * returns false; if Commit throws, it first rolls back what was started.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Selection;
using MelmeBex.Models.EncofraModelado;
using Diagnostics2;
using System;

namespace MelmeBex.Helpers.EncofraModelado
{
    /// <summary>
    /// Filtro de selección para "pinchar" elementos del Manager. Solo admite los de la categoría pedida.
    /// Con el checkbox de vínculos, la referencia viene con LinkedElementId distinto de inválido y hay que
    /// mirar el documento del vínculo.
    /// </summary>
    public sealed class EncofraFiltroElementos : ISelectionFilter
    {
        private readonly Document _doc;
        private readonly bool _vinculos;
        private readonly BuiltInCategory[] _categorias;

        public EncofraFiltroElementos(Document doc, EncofraCategoria categoria, bool vinculos)
        {
            _doc = doc;
            _vinculos = vinculos;
            // The category array is resolved once here, so both callbacks compare against the same
            // list for the life of the filter.
            _categorias = EncofraModeladoSchema.CategoriasRevit(categoria);
        }

        public bool AllowElement(Element elem)
        {
            if (elem == null) return false;
            // A link instance has to pass element filtering so the pick can reach into it; whether
            // it does depends only on the links flag, never on its category.
            if (elem is RevitLinkInstance) return _vinculos;
            return EncofraSeleccion.EsAdmitida(elem, _categorias);
        }

        public bool AllowReference(Reference reference, XYZ position)
        {
            if (reference == null) return false;
            // Only references into a linked model go on; a reference to a host-document element
            // always returns false here.
            if (reference.LinkedElementId == ElementId.InvalidElementId) return false;
            if (!_vinculos) return false;
            try
            {
                // The null-conditional chain sends null to EsAdmitida when the document is
                // missing, the element is not a link instance, or the link document is
                // unavailable.
                var link = _doc?.GetElement(reference.ElementId) as RevitLinkInstance;
                var dl   = link?.GetLinkDocument();
                var elem = dl?.GetElement(reference.LinkedElementId);
                return EncofraSeleccion.EsAdmitida(elem, _categorias);
            }
            catch (Exception) { return false; }
        }
    }

    /// <summary>
    /// Cerrado de transacción blindado.
    /// </summary>
    internal static class EncofraTransaccion
    {
        /// <summary>Da Commit a la transacción. Si el cierre no termina en Committed se devuelve false;
        /// si falla se deshace lo empezado y se devuelve false.</summary>
        public static bool Cerrar(Transaction transaccion, string donde)
        {
            // A null transaction counts as not saved, without logging.
            if (transaccion == null) return false;
            try
            {
                TransactionStatus estado = transaccion.Commit();
                // Any other status, such as RolledBack, means the changes were discarded, so it is
                // logged and reported as failure.
                if (estado == TransactionStatus.Committed) return true;
                ErrorLogger.LogException("EncofraModelado", donde,
                    "La transaccion termino en " + estado + ": no se guardo nada.", null);
                return false;
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException("EncofraModelado", donde, ex.Message, ex);
                // Rollback is attempted only on a transaction that started and has not ended; if
                // it fails, that error is logged and the result is still false.
                try { if (transaccion.HasStarted() && !transaccion.HasEnded()) transaccion.RollBack(); }
                catch (Exception ex2) { ErrorLogger.LogException("EncofraModelado", donde, ex2); }
                return false;
            }
        }
    }
}

/*
 * Queues Revit model edits for sync by subscribing to DocumentEvents.DocumentoCambiado between
 * StartMonitoring and StopMonitoring. Each event is checked against the watched document and its
 * transaction names, and the element ids are then handled inside RevitApiCola.EnContexto. Added
 * and modified elements are classified with CsiExtractor.Clasificar and queued to the shared
 * SyncEngine. Deleted ids are queued with an Unknown category. Failures are logged, not rethrown.
 */
using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Annotations;
using ContractDocuments;
using MelmeBex.Models.RevitETABS;
using MelmeBex.Services.RevitETABS;

namespace MelmeBex.Helpers.RevitETABS
{
    /// <summary>
    /// Observa el documento (DocumentChanged) y encola los cambios en SyncEngine.
    /// Ignora las transacciones cuyo nombre empieza con el prefijo indicado.
    /// </summary>
    public sealed class RevitDocumentChangedHandler
    {
        private readonly Document _documento;
        private readonly SyncEngine _syncEngine;
        private readonly string _prefijo;
        /// <summary>
        /// Tracks whether the handler is subscribed, so the event is never attached twice and every
        /// change is queued once.
        /// </summary>
        private bool _activo;

        public RevitDocumentChangedHandler(Document documento, SyncEngine syncEngine, string prefijoTransaccion)
        {
            _documento = documento;
            _syncEngine = syncEngine;
            _prefijo = prefijoTransaccion;
        }

        public void StartMonitoring()
        {
            // A second StartMonitoring returns here; otherwise each change would be queued twice.
            if (_activo) return;
            DocumentEvents.DocumentoCambiado += OnDocumentChanged;
            _activo = true;
        }

        public void StopMonitoring()
        {
            if (!_activo) return;
            DocumentEvents.DocumentoCambiado -= OnDocumentChanged;
            _activo = false;
        }

        /// <summary>Solo clasifica y encola.</summary>
        private void OnDocumentChanged(object sender, DocumentChangedEventArgs e)
        {
            try
            {
                var doc = e.GetDocument();
                // Changes made in any other open document are ignored.
                if (doc != _documento) return;

                foreach (var name in e.GetTransactionNames())
                {
                    // Ordinal and case-sensitive. One matching name is enough to drop the whole
                    // event, including any other ids it carries.
                    if (name.StartsWith(_prefijo, StringComparison.Ordinal)) return;
                }

                // La clasificación corre en contexto Revit a través de RevitApiCola.
                RevitApiCola.EnContexto(() =>
                {
                    foreach (var id in e.GetAddedElementIds()) Encolar(doc, id, DiffOperation.Add);
                    foreach (var id in e.GetModifiedElementIds()) Encolar(doc, id, DiffOperation.Modify);
                    // Delete: el Element ya no existe en el documento → no se puede clasificar.
                    foreach (var id in e.GetDeletedElementIds())
                    {
                        // A deleted id can no longer be resolved to an element, so it always goes
                        // out as Delete with Unknown.
                        _syncEngine.EnqueueChange(ModelExtensions.ElementIdToLong(id), DiffOperation.Delete, RevitElementCategory.Unknown);
                    }
                    return true;
                });
            }
            catch (Exception ex)
            {
                // Errors raised in this method go to the file log and are not passed back to
                // Revit.
                RevitETABSLogger.Error("DocumentChanged", ex);
            }
        }

        /// <summary>Categoría desconocida en un Add → no encola. En un Modify se encola como retirada.</summary>
        private void Encolar(Document doc, ElementId id, DiffOperation operacion)
        {
            var categoria = CsiExtractor.Clasificar(doc.GetElement(id));
            if (categoria != RevitElementCategory.Unknown) _syncEngine.EnqueueChange(ModelExtensions.ElementIdToLong(id), operacion, categoria);
            else if (operacion == DiffOperation.Modify)
                _syncEngine.EnqueueChange(ModelExtensions.ElementIdToLong(id), DiffOperation.Delete, categoria);
        }
    }
}

/*
 * Wraps one host document for the analysis link, running every model read or write on the host's
 * API thread through a RevitApiCola queue. Ejecutar and EjecutarAsync decide whether work runs
 * inline or is queued, and return a caller-supplied fallback when the context is disposed or the
 * document is no longer valid. Writes go through Transaccion, which prefixes the product name,
 * commits, or logs and rolls back. Element collection, label storage, selection and view colouring
 * all build on these runners. The colouring methods share a lock-guarded record of which elements
 * were coloured and in which view, so a later clear can undo exactly those overrides.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Annotations;
using App.BrickEdges;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.UI;
using MelmeBex.Models.RevitETABS;
using Diagnostics2;

namespace MelmeBex.Services.RevitETABS
{
    /// <summary>
    /// Implementación del contexto compartido de Revit. Todo el trato con el host se
    /// ejecuta en el hilo de la API a través de la cola <see cref="RevitApiCola"/>.
    /// Las operaciones que escriben abren su propia transacción e incorporan el prefijo
    /// de producto al nombre.
    /// </summary>
    public sealed class RevitContext : IRevitContext, IDisposable
    {
        /// <summary>
        /// Used only by SeleccionActual, which reads the active UI document directly; queued
        /// selection work receives its application from the queue instead.
        /// </summary>
        private readonly UIApplication _uiApp;
        private readonly Document _document;
        private readonly RevitApiCola _cola;
        private bool _disposed;

        // Registro en memoria de lo que esta sesión ha coloreado, de modo que limpiar no
        // dependa de poder repasar todo el modelo.
        private readonly object _cerrojoColores = new object();
        /// <summary>
        /// Holds element ids as long values, so the same id is stored at most once however often it
        /// is recoloured; it is guarded by _cerrojoColores because it is read and cleared from
        /// queued work.
        /// </summary>
        private readonly HashSet<long> _coloreados = new HashSet<long>();
        /// <summary>
        /// Only one view is tracked, and each colouring pass overwrites it, so clearing always
        /// targets the view of the latest pass.
        /// </summary>
        private ElementId _vistaColoreada = ElementId.InvalidElementId;

        public RevitContext(UIApplication uiApp, Document document, CsiProducto producto)
        {
            _uiApp = uiApp;
            _document = document;
            Producto = producto;
            // A null path is turned into an empty string so RutaDocumento is never null.
            RutaDocumento = document.PathName ?? string.Empty;
            _cola = new RevitApiCola();
        }

        // ------------------------------------------------------------------
        // Identidad
        // ------------------------------------------------------------------

        public string RutaDocumento { get; }
        public CsiProducto Producto { get; }
        /// <summary>
        /// For a product whose Nombre is "P" and an operation named "Colores", the transaction name
        /// becomes "P: Colores".
        /// </summary>
        public string PrefijoTransaccion => Producto.Nombre + ": ";
        /// <summary>
        /// Returns null once the host has invalidated the document, and every runner below checks
        /// this before calling into the model.
        /// </summary>
        public Document? ActiveDocument
            => _document.IsValidObject ? _document : null;

        // ------------------------------------------------------------------
        // Ejecución en el hilo de la API
        // ------------------------------------------------------------------

        /// <summary>
        /// Ejecuta <paramref name="trabajo"/> con el documento en el hilo adecuado. En
        /// contexto de API o en el hilo de Revit se llama en línea; en cualquier otro caso
        /// se delega a la cola y se espera el resultado.
        /// </summary>
        private T Ejecutar<T>(Func<Document, T> trabajo, T siFalla)
        {
            // After Dispose no work runs at all and the fallback is returned unchanged.
            if (_disposed) return siFalla;

            // Running inline here avoids queueing work onto the same thread that would have to
            // process the queue.
            if (RevitApiCola.EnContextoApi || _cola.EnHiloRevit)
            {
                var doc = ActiveDocument;
                return doc != null ? trabajo(doc) : siFalla;
            }

            return _cola.Esperar(_ =>
            {
                // The document is checked again inside the queued work because it can become
                // invalid between enqueueing and execution.
                var doc = ActiveDocument;
                return doc != null ? trabajo(doc) : siFalla;
            });
        }

        private Task<T> EjecutarAsync<T>(Func<Document, T> trabajo, T siFalla)
        {
            // The fallback is wrapped in a completed task, so callers always await a result and
            // never a null task.
            if (ActiveDocument == null || _disposed) return Task.FromResult(siFalla);

            // Only the API-context flag is tested here, not EnHiloRevit, and the validity check
            // just above stands in for the one the queued branch repeats.
            if (RevitApiCola.EnContextoApi) return Task.FromResult(trabajo(_document));

            return _cola.EncolarAsync(_ =>
            {
                var doc = ActiveDocument;
                return doc != null ? trabajo(doc) : siFalla;
            });
        }

        // ------------------------------------------------------------------
        // Transacciones
        // ------------------------------------------------------------------

        private bool Transaccion(Document doc, string nombre, Action<Document> accion)
        {
            // The using block disposes the transaction on every path, including after a rollback.
            using (var tx = new Transaction(doc, PrefijoTransaccion + nombre))
            {
                try
                {
                    tx.Start();
                    accion(doc);
                    tx.Commit();
                    return true;
                }
                catch (Exception ex)
                {
                    // Both the product name and the operation name go into the log so failures
                    // from different products can be told apart.
                    ErrorLogger.LogException("MelmeBex", "RevitContext.Transaccion", $"[{Producto.Nombre}] {nombre}: {ex.Message}", ex);
                    // Rollback is attempted only on a transaction that started and has not already
                    // committed or rolled back, so an exception thrown by Start itself is not
                    // followed by a second failing call.
                    if (tx.HasStarted() && !tx.HasEnded()) tx.RollBack();
                    return false;
                }
            }
        }

        /// <summary>
        /// Variante síncrona: si se pide desde el hilo de Revit fuera del contexto de la API,
        /// se rechaza de modo controlado y devuelve <c>false</c>.
        /// </summary>
        public bool ExecuteInTransaction(string transactionName, Action<Document> action)
        {
            // On the host thread but outside an API call, this request is logged and refused with
            // false instead of being run inline by Ejecutar.
            if (_cola.EnHiloRevit && !RevitApiCola.EnContextoApi)
            {
                ErrorLogger.LogException("RevitETABS", $"Transacción síncrona pedida desde la interfaz: {transactionName}");
                return false;
            }
            return Ejecutar(doc => Transaccion(doc, transactionName, action), false);
        }

        public Task<bool> ExecuteInTransactionAsync(string transactionName, Action<Document> action)
            => EjecutarAsync(doc => Transaccion(doc, transactionName, action), false);

        // ------------------------------------------------------------------
        // Recolección y extracción
        // ------------------------------------------------------------------

        public List<ElementTransferData> CollectStructuralElements(IEnumerable<RevitElementCategory> categories)
            => Ejecutar(
                doc => Recolectar(doc, categories),
                new List<ElementTransferData>());

        /// <summary>
        /// Both the synchronous and asynchronous collectors share Recolectar and fall back to an
        /// empty list.
        /// </summary>
        public Task<List<ElementTransferData>> CollectStructuralElementsAsync(IEnumerable<RevitElementCategory> categories)
            => EjecutarAsync(
                doc => Recolectar(doc, categories),
                new List<ElementTransferData>());

        private List<ElementTransferData> Recolectar(Document doc, IEnumerable<RevitElementCategory> categories)
        {
            // The requested categories are copied into a set so the per-element membership test
            // below is a constant-time lookup and duplicates in the input do not matter.
            var asked = new HashSet<RevitElementCategory>(categories);
            var resultado = new List<ElementTransferData>();

            foreach (var element in CsiExtractor.Recolectar(doc, asked))
            {
                try
                {
                    var dato = CsiExtractor.Extraer(element, LeerEtiqueta);
                    // The extractor's own mapping category is checked again, so an element
                    // gathered by the first pass but mapped to an unrequested category is dropped,
                    // as is one the extractor cannot map.
                    if (dato == null || !asked.Contains(dato.Mapping.RevitCategory)) continue;
                    resultado.Add(dato);
                }
                catch (Exception ex)
                {
                    // A failure is logged with the element id and skipped, so one bad element does
                    // not lose the rest of the list.
                    ErrorLogger.LogException("RevitETABS", $"RevitContext.Recolectar {ModelExtensions.ElementIdToLong(element.Id)}", ex);
                }
            }
            return resultado;
        }

        public ElementTransferData? GetElementData(long elementId)
            => Ejecutar(doc =>
            {
                // Returns null both when the id matches no element and when the extractor yields
                // nothing for it.
                var element = doc.GetElement(ElementIdConverter.ToElementId(elementId));
                return element == null ? null : CsiExtractor.Extraer(element, LeerEtiqueta);
            }, null);

        // ------------------------------------------------------------------
        // Cargas
        // ------------------------------------------------------------------

        public List<Evvilin.Bridge.CargaPuente> CalcularCargas(IReadOnlyCollection<ElementTransferData> datos)
            => Ejecutar(doc => CsiCargas.Calcular(doc, datos), new List<Evvilin.Bridge.CargaPuente>());

        // ------------------------------------------------------------------
        // Niveles
        // ------------------------------------------------------------------

        public List<(string, double)> GetLevels()
            => Ejecutar(doc => new FilteredElementCollector(doc)
                .OfClass(typeof(Level))
                .Cast<Level>()
                .OrderBy(l => l.ProjectElevation)
                .Select(l => (l.Name, l.ProjectElevation * Config.FeetToMeters))
                .ToList(), new List<(string, double)>());

        // ------------------------------------------------------------------
        // Vínculos persistentes
        // ------------------------------------------------------------------

        private string? LeerEtiqueta(Element e)
        {
            try
            {
                // Any missing schema, absent entity or exception while reading gives null, which
                // the extractor receives as "no stored label".
                var schema = Schema.Lookup(Producto.EsquemaGuid);
                if (schema == null) return null;
                var entidad = e.GetEntity(schema);
                return entidad.IsValid() ? entidad.Get<string>("ETABSLabel") : null;
            }
            catch { return null; }
        }

        public void WriteLabels(IReadOnlyCollection<ElementMappingEntry> mappings)
        {
            // An empty collection returns before any transaction is opened.
            if (mappings.Count == 0) return;

            ExecuteInTransaction(Localization.Lang.Get("CSI_TxVincular"), doc =>
            {
                var schema = Esquema();
                foreach (var m in mappings)
                {
                    var element = doc.GetElement(ElementIdConverter.ToElementId(m.RevitElementId));
                    if (element == null) continue;

                    // A null or empty label removes the stored entity, unlinking the element
                    // instead of storing an empty string.
                    if (string.IsNullOrEmpty(m.ETABSLabel))
                    {
                        element.DeleteEntity(schema);
                        continue;
                    }

                    // A fresh entity replaces any previous one, so all four fields are rewritten
                    // together with the current UTC ticks and mapping version 1.
                    var entidad = new Entity(schema);
                    entidad.Set("ETABSLabel", m.ETABSLabel);
                    entidad.Set("ETABSObjectType", (int)m.ETABSType);
                    entidad.Set("LastSyncTicks", DateTime.UtcNow.Ticks);
                    entidad.Set("MappingVersion", 1);
                    element.SetEntity(entidad);
                }
            });
        }

        private Schema Esquema()
        {
            // An already registered schema is reused, since a schema with the same GUID can only
            // be built once per session.
            var existente = Schema.Lookup(Producto.EsquemaGuid);
            if (existente != null) return existente;

            var builder = new SchemaBuilder(Producto.EsquemaGuid);
            builder.SetSchemaName(Producto.EsquemaNombre);
            builder.SetVendorId("TELVIVIO");
            builder.SetReadAccessLevel(AccessLevel.Public);
            builder.SetWriteAccessLevel(AccessLevel.Vendor);
            // These field names and types must match the Set calls in WriteLabels and the Get in
            // LeerEtiqueta, or storing and reading the label fails.
            builder.AddSimpleField("ETABSLabel", typeof(string));
            builder.AddSimpleField("ETABSObjectType", typeof(int));
            builder.AddSimpleField("LastSyncTicks", typeof(long));
            builder.AddSimpleField("MappingVersion", typeof(int));
            return builder.Finish();
        }

        // ------------------------------------------------------------------
        // Selección y navegación
        // ------------------------------------------------------------------

        public Task SeleccionarAsync(IReadOnlyCollection<long> ids, bool enfocar)
            => _cola.EncolarAsync(app =>
            {
                var ui = app.ActiveUIDocument;
                // The active UI document is accepted when it is the same object or shares this
                // document's path; otherwise the request returns false without touching the
                // selection.
                if (ui == null || ui.Document != _document && ui.Document.PathName != _document.PathName)
                    return false;

                // Ids that no longer resolve to an element are dropped, and the view is zoomed
                // only when at least one element remains.
                var existentes = ids.Select(i => ElementIdConverter.ToElementId(i))
                    .Where(id => _document.GetElement(id) != null).ToList();
                ui.Selection.SetElementIds(existentes);
                if (enfocar && existentes.Count > 0) ui.ShowElements(existentes);
                return true;
            });

        public IReadOnlyList<long> SeleccionActual()
        {
            try
            {
                // Unlike the other methods, this reads the selection directly on the calling
                // thread, and any mismatch or exception gives an empty list.
                var ui = _uiApp.ActiveUIDocument;
                if (ui == null || ui.Document != _document) return Array.Empty<long>();
                return ui.Selection.GetElementIds().Select(id => ModelExtensions.ElementIdToLong(id)).ToList();
            }
            catch { return Array.Empty<long>(); }
        }

        // ------------------------------------------------------------------
        // Coloreado CSI. Recuerda qué elementos y en qué vista se colorearon para
        // poder retirar después esas anulaciones.
        // ------------------------------------------------------------------

        public Task<int> AplicarColoresAsync(IReadOnlyDictionary<long, (byte, byte, byte)> colores)
            => EjecutarAsync(doc =>
            {
                var vista = doc.ActiveView;
                // An empty dictionary or no active view returns 0 without opening a transaction.
                if (vista == null || colores.Count == 0) return 0;

                int aplicados = 0;
                // The solid pattern is looked up once, before the transaction, and reused for
                // every element.
                var relleno = PatronSolido(doc);

                var ok = Transaccion(doc, Localization.Lang.Get("CSI_TxColores"), d =>
                {
                    // Earlier overrides are removed inside the same transaction, so only the
                    // newest colouring remains visible and tracked.
                    LimpiarEn(d);

                    foreach (var par in colores)
                    {
                        var id = par.Key;
                        var rgb = par.Value;
                        var elementId = ElementIdConverter.ToElementId(id);
                        if (d.GetElement(elementId) == null) continue;

                        var color = new Color(rgb.Item1, rgb.Item2, rgb.Item3);
                        var anulacion = new OverrideGraphicSettings();
                        anulacion.SetProjectionLineColor(color);
                        anulacion.SetSurfaceForegroundPatternColor(color);
                        anulacion.SetCutForegroundPatternColor(color);
                        // Without a solid fill pattern only the colours are set, so surfaces keep
                        // their existing pattern.
                        if (relleno != ElementId.InvalidElementId)
                        {
                            anulacion.SetSurfaceForegroundPatternId(relleno);
                            anulacion.SetCutForegroundPatternId(relleno);
                        }
                        vista.SetElementOverrides(elementId, anulacion);
                        // Each element is recorded as soon as its override is set, so the record
                        // matches what LimpiarEn will later reset.
                        lock (_cerrojoColores) { _coloreados.Add(id); }
                        aplicados++;
                    }

                    lock (_cerrojoColores) { _vistaColoreada = vista.Id; }
                });

                // The count is reported only when the transaction committed; a rolled-back pass
                // reports 0.
                return ok ? aplicados : 0;
            }, 0);

        public Task<int> LimpiarColoresAsync()
            => EjecutarAsync(doc =>
            {
                int retirados;
                // The count is taken before clearing; with 3 recorded ids of which one element was
                // since deleted, 3 is returned although only 2 overrides are reset.
                lock (_cerrojoColores) { retirados = _coloreados.Count; }
                if (retirados == 0) return 0;

                var ok = Transaccion(doc, Localization.Lang.Get("CSI_TxLimpiar"), LimpiarEn);
                return ok ? retirados : 0;
            }, 0);

        private void LimpiarEn(Document doc)
        {
            List<long> ids;
            ElementId vistaId;
            lock (_cerrojoColores)
            {
                // The ids are copied and the set emptied under the lock, so the record is cleared
                // even when the view below is gone.
                ids = _coloreados.ToList();
                vistaId = _vistaColoreada;
                _coloreados.Clear();
            }
            if (ids.Count == 0) return;

            var vista = doc.GetElement(vistaId) as View;
            if (vista == null) return;

            // An empty OverrideGraphicSettings carries no overrides, so applying it returns each
            // element to the view's normal graphics.
            var sin = new OverrideGraphicSettings();
            foreach (var id in ids)
            {
                var elementId = ElementIdConverter.ToElementId(id);
                if (doc.GetElement(elementId) != null) vista.SetElementOverrides(elementId, sin);
            }
        }

        private static ElementId PatronSolido(Document doc)
        {
            try
            {
                // The first solid fill pattern found is used; none, or any exception, yields
                // InvalidElementId.
                var patron = new FilteredElementCollector(doc)
                    .OfClass(typeof(FillPatternElement))
                    .Cast<FillPatternElement>()
                    .FirstOrDefault(f => f.GetFillPattern().IsSolidFill);
                return patron?.Id ?? ElementId.InvalidElementId;
            }
            catch { return ElementId.InvalidElementId; }
        }

        // ------------------------------------------------------------------

        public void Dispose()
        {
            // Repeated calls are ignored, and setting the flag makes every later Ejecutar and
            // EjecutarAsync call return its fallback.
            if (_disposed) return;
            _disposed = true;
            _cola.Dispose();
        }
    }
}

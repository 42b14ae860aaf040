/*
 * Wraps one Revit Document, with or without its UI, and offers read helpers and view actions. The
 * read helpers (levels, project name, an element's level name, numeric parameters) run on the
 * calling thread and turn errors into a logged empty, null, zero or fallback result. Selection,
 * show and isolate need the UI context: they copy the given ids and post the work to the Revit
 * thread, where any exception is logged and swallowed, so callers get no signal of success. The
 * scope collector is created on first access and then kept for the life of the service.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Addin.BrickPlacement;
using Annotations;
using App.BrickEdges;
using App.Resources;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using MelmeBex.Models.Metrados;
using Diagnostics2;
using Excavation;
using RevitDispatcher2 = Addin.BrickPlacement.RevitDispatcher2;

namespace App.Quantities
{
    /// <summary>
    /// Implementa IRevitDocumentService. Centraliza el acceso a Revit (niveles, parámetros,
    /// selección, aislamiento) con manejo de errores.
    /// </summary>
    public class RevitDocumentService : IRevitDocumentService
    {
        private readonly UIApplication _uiApp;
        private readonly UIDocument _uiDoc;
        private readonly Document _doc;
        /// <summary>
        /// Not readonly because Scope builds it lazily on first read.
        /// </summary>
        private ScopeCollector _scope;

        /// <summary>Constructor para el contexto con UI (Revit).</summary>
        public RevitDocumentService(UIApplication uiApp)
        {
            // Both UI fields are taken from the application at construction, so the service stays
            // bound to the document that is active at that moment.
            _uiApp = uiApp ?? throw new ArgumentNullException(StringTable.GetCachedString3861());
            _uiDoc = uiApp.ActiveUIDocument;
            _doc = _uiDoc.Document;
        }

        /// <summary>Constructor sin UI (sobre un Document).</summary>
        public RevitDocumentService(Document doc)
        {
            _doc = doc ?? throw new ArgumentNullException(StringTable.GetString454());
            // With no UI both fields stay null, which makes TieneAccesoUI false and turns
            // selection, show and isolate into early returns.
            _uiApp = null;
            _uiDoc = null;
        }

        /// <summary>Documento Revit subyacente.</summary>
        public Document Document => _doc;

        /// <summary>UIDocument activo, o null si no hay UI.</summary>
        public UIDocument UIDocument => _uiDoc;

        /// <summary>True si el servicio tiene contexto de UI.</summary>
        public bool TieneAccesoUI => _uiApp != null && _uiDoc != null;

        /// <summary>Alcance de extracción compartido por toda la extracción.</summary>
        public ScopeCollector Scope
        {
            // Created once on first access and then reused; callers that need fresh counts reset
            // it, as ExtraerTodo does, instead of getting a new instance.
            get { return _scope ?? (_scope = new ScopeCollector(_doc, false, false)); }
        }

        /// <summary>Obtiene todos los niveles del proyecto actual, ordenados por elevación (de abajo hacia arriba).</summary>
        public System.Collections.Generic.IEnumerable<NivelDto> ObtenerNiveles()
        {
            try
            {
                // Sorting uses the raw internal elevations before conversion, and Orden is the
                // zero-based position after sorting, so levels at -3, 0 and 3 m get 0, 1 and 2.
                var niveles = new FilteredElementCollector(_doc)
                    .OfClass(typeof(Level))
                    .Cast<Level>()
                    .OrderBy(n => n.Elevation)
                    .Select((n, idx) => new NivelDto
                    {
                        ElementId = ModelExtensions.ElementIdToLong(n.Id),
                        Nombre = n.Name,
                        Elevacion = UnitUtils.ConvertFromInternalUnits(n.Elevation, UnitTypeId.Meters),
                        Orden = idx
                    });
                // ToList runs the collector inside the try, so a failure is caught and logged here
                // instead of surfacing later when the caller enumerates.
                return niveles.ToList();
            }
            catch (Exception ex)
            {
                AppLogger.LogException(ex, StringTable.GetString9043());
                return new List<NivelDto>();
            }
        }

        /// <summary>
        /// Selecciona elementos en el documento activo. Se ejecuta en el hilo de Revit.
        /// </summary>
        public void SeleccionarElementos(IEnumerable<long> elementIds)
        {
            if (!TieneAccesoUI || _uiDoc == null)
            {
                AppLogger.LogWarning(StringTable.GetString9044());
                return;
            }
            // The ids are copied before dispatch so the deferred action never enumerates the
            // caller's sequence; an empty list is passed through, unlike in ShowElements.
            var idsSnapshot = elementIds.ToList();
            RevitDispatcher2.RunOnRevitThread(() =>
            {
                try
                {
                    var elementIdsRevit = idsSnapshot.Select(id => ElementIdConverter.ToElementId(id)).ToList();
                    _uiDoc.Selection.SetElementIds(elementIdsRevit);
                }
                catch (Exception ex)
                {
                    // Errors on the Revit thread are only logged, because the caller has already
                    // returned.
                    AppLogger.LogException(ex, StringTable.GetCachedText9408());
                }
            });
        }

        /// <summary>
        /// Selecciona y muestra los elementos dados que aún existan. Se ejecuta en el hilo de Revit.
        /// </summary>
        public void ShowElements(IEnumerable<long> elementIds)
        {
            // Returns without logging when there is no UI or nothing to show, unlike
            // SeleccionarElementos, which logs a warning.
            if (!TieneAccesoUI || _uiDoc == null) return;
            var idsSnapshot = elementIds.ToList();
            if (idsSnapshot.Count == 0) return;
            RevitDispatcher2.RunOnRevitThread(() =>
            {
                try
                {
                    // Ids whose element no longer resolves in the document are dropped; if none
                    // remain, the method returns and the selection is left unchanged.
                    var elementIdsRevit = idsSnapshot.Select(id => ElementIdConverter.ToElementId(id))
                        .Where(id => _doc.GetElement(id) != null).ToList();
                    if (elementIdsRevit.Count == 0) return;
                    _uiDoc.Selection.SetElementIds(elementIdsRevit);
                    // The selection is set first, and then the same ids are shown.
                    _uiDoc.ShowElements(elementIdsRevit);
                }
                catch (Exception ex)
                {
                    AppLogger.LogException(ex, StringTable.GetCachedText9409());
                }
            });
        }

        /// <summary>
        /// Aísla temporalmente los elementos dados en la vista activa, dentro de una transacción.
        /// Se ejecuta en el hilo de Revit.
        /// </summary>
        public void AislarElementos(IEnumerable<long> elementIds)
        {
            if (!TieneAccesoUI)
            {
                AppLogger.LogWarning(StringTable.GetString9045());
                return;
            }
            // Unlike the other view actions, this method checks only TieneAccesoUI before
            // dispatching.
            var idsSnapshot = elementIds.ToList();
            RevitDispatcher2.RunOnRevitThread(() =>
            {
                try
                {
                    View activeView = _doc.ActiveView;
                    var elementIdsRevit = idsSnapshot.Select(id => ElementIdConverter.ToElementId(id)).ToList();
                    // The isolation is made inside a transaction that is committed on success.
                    using (Transaction trans = new Transaction(_doc, StringTable.CachedText3357()))
                    {
                        trans.Start();
                        try
                        {
                            activeView.IsolateElementsTemporary(elementIdsRevit);
                            trans.Commit();
                        }
                        catch
                        {
                            // Rollback happens only while the transaction is still Started, and
                            // the exception is rethrown so the outer handler logs it.
                            if (trans.GetStatus() == TransactionStatus.Started) trans.RollBack();
                            throw;
                        }
                    }
                }
                catch (Exception ex)
                {
                    AppLogger.LogException(ex, StringTable.GetCachedText9410());
                }
            });
        }

        /// <summary>Nombre del proyecto.</summary>
        public string ObtenerNombreProyecto()
        {
            try
            {
                // A null title yields one fallback string, and an exception yields another.
                return _doc.Title ?? StringTable.GetString9046();
            }
            catch
            {
                return StringTable.GetString9047();
            }
        }

        /// <summary>
        /// Nombre del nivel del elemento, con fallback en cascada: primero el parámetro de nivel
        /// de instancia; luego el nivel asociado (LevelId); luego los parámetros alternos; por
        /// último el nivel de la vista propietaria. Devuelve null si no encuentra ninguno.
        /// </summary>
        public string GetLevelName(Element el)
        {
            try
            {
                // Each step accepts a result only when the id is valid and resolves to a Level, so
                // an id that points at any other element falls through to the next step.
                Parameter p = el.get_Parameter((BuiltInParameter)(-1001383));
                if (p != null && p.AsElementId() != ElementId.InvalidElementId)
                {
                    Level lvl = el.Document.GetElement(p.AsElementId()) as Level;
                    if (lvl != null) return lvl.Name;
                }

                if (el.LevelId != ElementId.InvalidElementId)
                {
                    Level lvl = el.Document.GetElement(el.LevelId) as Level;
                    if (lvl != null) return lvl.Name;
                }

                // The array order sets the priority: the first alternate parameter with ElementId
                // storage that resolves to a Level wins, and parameters of other storage types are
                // skipped.
                foreach (BuiltInParameter bip in NivelesAlternos)
                {
                    p = el.get_Parameter(bip);
                    if (p == null || p.StorageType != StorageType.ElementId) continue;
                    ElementId pid = p.AsElementId();
                    if (pid == ElementId.InvalidElementId) continue;
                    Level lvl = el.Document.GetElement(pid) as Level;
                    if (lvl != null) return lvl.Name;
                }

                // Last resort for elements owned by a view: the level that the owner view is
                // generated from.
                if (el.OwnerViewId != ElementId.InvalidElementId)
                {
                    View v = el.Document.GetElement(el.OwnerViewId) as View;
                    if (v != null && v.GenLevel != null) return v.GenLevel.Name;
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and the method falls through to null, the same result as
                // finding no level.
                ErrorLogger.LogException(StringTable.DecodedString266(), StringTable.GetString9048(), ex);
            }
            return null;
        }

        /// <summary>Obtiene un parámetro de elemento y lo convierte a la unidad indicada.</summary>
        public double GetParameterDouble(Element el, BuiltInParameter bip, ForgeTypeId unitType = null)
        {
            try
            {
                Parameter p = el.get_Parameter(bip);
                // Zero is returned for a missing parameter, an empty one or any exception, so
                // callers cannot tell these cases from a true zero.
                if (p == null || !p.HasValue) return 0;
                double valor = p.AsDouble();
                // Without a unit the value stays in Revit internal units; with UnitTypeId.Meters,
                // an internal length of 10 feet becomes 3.048.
                if (unitType != null) valor = UnitUtils.ConvertFromInternalUnits(valor, unitType);
                return valor;
            }
            catch
            {
                return 0;
            }
        }

        // Parámetros incorporados usados como fallback del nivel.
        private static readonly BuiltInParameter[] NivelesAlternos = new[]
        {
            (BuiltInParameter)(-1002062),
            (BuiltInParameter)(-1001352),
            (BuiltInParameter)(-1001350),
            (BuiltInParameter)(-1007200),
            (BuiltInParameter)(-1114000),
            (BuiltInParameter)(-1001365),
            (BuiltInParameter)(-1001107),
        };
    }
}

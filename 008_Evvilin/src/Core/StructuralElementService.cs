/*
 * Collects the structural elements of the open Revit document and answers queries about them. One
 * full scan gathers framing, columns, foundations, bearing walls and structural floors into a list
 * of ElementoEstructural that is cached on the instance. The category filter, the level filter and
 * the statistics all start from that cached scan. Rebar counts and the level list are read from
 * the document on every call. Failures come back as a failed Result2 rather than as an exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Evvilin.Structural.Models.StructuralIntelligence;

namespace Core
{
    /// <summary>
    /// Servicio de inteligencia estructural: análisis de elementos REALES del modelo Revit.
    /// Analiza: Vigas, Columnas, Zapatas, Muros, Losas
    /// </summary>
    public sealed partial class StructuralElementService : IStructuralElementService
    {
        private readonly IRevitDocumentService _docService;
        /// <summary>
        /// Holds the result of the first successful scan; null means no scan has completed yet.
        /// </summary>
        private List<ElementoEstructural>? _cache;

        public StructuralElementService(IRevitDocumentService docService)
        {
            _docService = docService;
        }

        public Result2<List<ElementoEstructural>> ObtenerElementosEstructurales()
        {
            try
            {
                // The timed scope is disposed when the try block exits, so early cache-hit returns
                // are timed too.
                using var _ = FileLogger.BeginTimedScope("StructuralSvc.Obtener");
                // Once filled, the cache is returned without querying the document again, so
                // changes made to the model after the first scan are not seen unless _cache is
                // reset.
                if (_cache != null)
                {
                    FileLogger.WriteDebug($"Cache hit: {_cache.Count} elementos");
                    return Result2<List<ElementoEstructural>>.Success(_cache);
                }

                var doc    = _docService.Document;
                var result = new List<ElementoEstructural>();

                // Recolectar por categoría real del modelo
                var vigas = new FilteredElementCollector(doc)
                    .OfCategory(BuiltInCategory.OST_StructuralFraming)
                    .WhereElementIsNotElementType()
                    .ToElements();
                // The order of these collectors sets the list order: beams, then columns,
                // foundations, walls and floors.
                foreach (var e in vigas) result.Add(Map(e, CategoriaEstructural.Viga));

                var columnas = new FilteredElementCollector(doc)
                    .OfCategory(BuiltInCategory.OST_StructuralColumns)
                    .WhereElementIsNotElementType()
                    .ToElements();
                foreach (var e in columnas) result.Add(Map(e, CategoriaEstructural.Columna));

                var pilares = new FilteredElementCollector(doc)
                    .OfCategory(BuiltInCategory.OST_StructuralFoundation)
                    .WhereElementIsNotElementType()
                    .ToElements();
                foreach (var e in pilares) result.Add(Map(e, CategoriaEstructural.Zapata));

                // Only elements that are Wall instances with a usage other than NonBearing are
                // kept; any other element in the Walls category is dropped.
                var muros = new FilteredElementCollector(doc)
                    .OfCategory(BuiltInCategory.OST_Walls)
                    .WhereElementIsNotElementType()
                    .ToElements()
                    .Where(e => e is Wall w && w.StructuralUsage != StructuralWallUsage.NonBearing);
                foreach (var e in muros) result.Add(Map(e, CategoriaEstructural.Muro));

                // A floor without the structural parameter yields null through ?., which is not
                // equal to 1, so that floor is excluded.
                var losas = new FilteredElementCollector(doc)
                    .OfCategory(BuiltInCategory.OST_Floors)
                    .WhereElementIsNotElementType()
                    .ToElements()
                    .Where(e => e.get_Parameter(BuiltInParameter.FLOOR_PARAM_IS_STRUCTURAL)?.AsInteger() == 1);
                foreach (var e in losas) result.Add(Map(e, CategoriaEstructural.Losa));

                // The cache is assigned only after every collector has finished, so an exception
                // leaves it null and the next call scans again.
                _cache = result;
                FileLogger.WriteInfo($"Análisis estructural: {result.Count} elementos");
                return Result2<List<ElementoEstructural>>.Success(result);
            }
            catch (Exception ex)
            {
                FileLogger.WriteException(ex, "Error analizando elementos estructurales");
                return Result2<List<ElementoEstructural>>.FailureFromException(ex);
            }
        }

        public Result2<List<ElementoEstructural>> ObtenerPorCategoria(CategoriaEstructural categoria)
        {
            var todos = ObtenerElementosEstructurales();
            // A failed scan is returned unchanged, so the caller receives the original error.
            if (!todos.IsSuccess) return todos;

            var filtrados = todos.Value.Where(e => e.CategoriaEnum == categoria).ToList();
            FileLogger.WriteDebug($"{categoria}: {filtrados.Count}");
            return Result2<List<ElementoEstructural>>.Success(filtrados);
        }

        public Result2<List<ElementoEstructural>> ObtenerPorNivel(string nombreNivel)
        {
            var todos = ObtenerElementosEstructurales();
            if (!todos.IsSuccess) return todos;

            // The comparison ignores case, so "Nivel 1" matches "NIVEL 1". A null nombreNivel
            // matches only elements whose Nivel is also null.
            var filtrados = todos.Value.Where(e =>
                string.Equals(e.Nivel, nombreNivel, StringComparison.OrdinalIgnoreCase)).ToList();
            return Result2<List<ElementoEstructural>>.Success(filtrados);
        }

        public Result2<EstadisticasModeloDto> ObtenerEstadisticas()
        {
            var elementos = ObtenerElementosEstructurales();
            if (!elementos.IsSuccess)
                return Result2<EstadisticasModeloDto>.Failure(elementos.ErrorMessage ?? "Error");

            var todos = elementos.Value;
            // Rebar is not part of the cached scan, so it is counted fresh from the document on
            // each call.
            var armaduras = new FilteredElementCollector(_docService.Document)
                .OfCategory(BuiltInCategory.OST_Rebar)
                .WhereElementIsNotElementType()
                .GetElementCount();

            var stats = new EstadisticasModeloDto
            {
                TotalVigas    = todos.Count(e => e.CategoriaEnum == CategoriaEstructural.Viga),
                TotalColumnas = todos.Count(e => e.CategoriaEnum == CategoriaEstructural.Columna),
                TotalZapatas  = todos.Count(e => e.CategoriaEnum == CategoriaEstructural.Zapata),
                TotalMuros    = todos.Count(e => e.CategoriaEnum == CategoriaEstructural.Muro),
                TotalLosas    = todos.Count(e => e.CategoriaEnum == CategoriaEstructural.Losa),
                TotalArmaduras = armaduras,
                TotalOtros    = todos.Count(e => e.CategoriaEnum == CategoriaEstructural.ModeloGenerico
                              || e.CategoriaEnum == CategoriaEstructural.Desconocido)
            };
            return Result2<EstadisticasModeloDto>.Success(stats);
        }

        public Result2<List<string>> ObtenerNiveles()
        {
            try
            {
                // Levels are sorted by ascending elevation and reduced to their names; levels that
                // share an elevation keep the collector's order, because OrderBy is stable.
                var niveles = new FilteredElementCollector(_docService.Document)
                    .OfClass(typeof(Level))
                    .Cast<Level>()
                    .OrderBy(l => l.Elevation)
                    .Select(l => l.Name)
                    .ToList();
                return Result2<List<string>>.Success(niveles);
            }
            catch (Exception ex)
            {
                FileLogger.WriteException(ex, "Error obteniendo niveles");
                return Result2<List<string>>.FailureFromException(ex);
            }
        }
    }
}

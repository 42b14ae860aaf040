/*
 * Collects every rebar and area-reinforcement element from the current model into a flat list of
 * bar records, then rolls that list up into per-diameter and per-host summaries and a total
 * weight. ExtraerArmaduras runs first and is the only part that touches the model. It walks the
 * rebar category and then the area-reinforcement category, reporting progress only during the
 * first pass. Each element is handled inside its own try, so one failing element is logged and
 * skipped rather than aborting the run. The summary methods are pure LINQ over the returned list,
 * and the per-host summary reuses the per-diameter grouping for each host.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB.Structure;
using Evvilin.Structural.Models.StructuralIntelligence;
using Autodesk.Revit.DB;
using System.Linq;

namespace Core
{
    public sealed partial class ReinforcementAnalysisService : IReinforcementAnalysisService
    {
        private readonly IRevitDocumentService _docService;

        public ReinforcementAnalysisService(IRevitDocumentService docService)
        {
            // The service only keeps the document provider; the document itself is read on each
            // extraction call.
            _docService = docService;
        }

        public Result2<List<InfoArmadura>> ExtraerArmaduras(IProgress<ProgresoOperacionDto>? progreso = null)
        {
            try
            {
                // The timed log scope is disposed when the try block exits, so the timing also
                // covers early returns.
                using var tx = FileLogger.BeginTimedScope(IntelligenceCatalogTransactionNames.ExtraerArmaduras);

                var doc = _docService.Document;
                var armaduras = new List<InfoArmadura>();

                // Obtener todos los elementos Rebar del documento
                var rebarCollector = new FilteredElementCollector(doc)
                    .OfCategory(BuiltInCategory.OST_Rebar)
                    .WhereElementIsNotElementType()
                    .ToElements();

                // The total counts only rebar-category elements, so area-reinforcement elements
                // never appear in the progress numbers.
                var totalElementos = rebarCollector.Count;
                var procesados = 0;

                foreach (var elemento in rebarCollector)
                {
                    // With 120 elements, reports fire at 50 (41.67%) and 100 (83.33%), followed by
                    // the final 100% report. The counter starts at 1, so the division below never
                    // runs when the collection is empty.
                    procesados++;

                    // Reportar progreso cada 50 elementos
                    if (procesados % 50 == 0)
                    {
                        progreso?.Report(new ProgresoOperacionDto
                        {
                            Porcentaje = (double)procesados / totalElementos * 100,
                            Mensaje = $"Procesando {procesados}/{totalElementos}...",
                            ElementosProcesados = procesados,
                            TotalElementos = totalElementos,
                            Estado = EstadoProcesamiento.EnProceso
                        });
                    }

                    try
                    {
                        // Elements that are neither Rebar nor RebarInSystem fall through both
                        // branches and are silently skipped.
                        if (elemento is Rebar rebar)
                        {
                            // Rebar: barra estándar con host
                            var info = ExtraerInfoRebar(rebar, doc);
                            // A null result drops the element without logging it.
                            if (info != null) armaduras.Add(info);
                        }
                        else if (elemento is RebarInSystem rebarEnSistema)
                        {
                            // RebarInSystem: parte de un sistema de refuerzo
                            var info = ExtraerInfoRebarEnSistema(rebarEnSistema, doc);
                            if (info != null) armaduras.Add(info);
                        }
                    }
                    catch (System.Exception ex)
                    {
                        // Log por elemento fallido, continúa con los demás
                        FileLogger.WriteWarning(
                            $"[IntelligenceCatalog] Error procesando elemento {elemento.Id.ToLongValue()}: {ex.Message}");
                    }
                }

                // Area-reinforcement elements go through the detail extractor with their own
                // per-element error handling, and this loop does not report progress.
                var barCollector = new FilteredElementCollector(doc)
                    .OfCategory(BuiltInCategory.OST_AreaRein)
                    .WhereElementIsNotElementType()
                    .ToElements();

                foreach (var elemento in barCollector)
                {
                    try
                    {
                        var info = ExtraerInfoBarDetalle(elemento);
                        if (info != null) armaduras.Add(info);
                    }
                    catch (System.Exception ex)
                    {
                        FileLogger.WriteWarning(
                            $"[IntelligenceCatalog] Error procesando barra de detalle {elemento.Id.ToLongValue()}: {ex.Message}");
                    }
                }

                // The completion report always shows 100%, even when some elements failed and were
                // only logged.
                progreso?.Report(new ProgresoOperacionDto
                {
                    Porcentaje = 100,
                    Mensaje = $"Extracción completada: {armaduras.Count} elementos",
                    ElementosProcesados = totalElementos,
                    TotalElementos = totalElementos,
                    Estado = EstadoProcesamiento.Completado
                });

                // Log final de extracción
                FileLogger.WriteInfo(
                    $"[IntelligenceCatalog] Extracción completada: {armaduras.Count} elementos de {totalElementos} procesados");

                return Result2<List<InfoArmadura>>.Success(armaduras);
            }
            catch (System.Exception ex)
            {
                FileLogger.WriteException(ex, "Extracción de armaduras");
                // This branch is reached only for failures outside the per-element handlers, such
                // as collecting elements, and it returns a failure instead of a partial list.
                return Result2<List<InfoArmadura>>.FailureFromException(ex);
            }
        }

        public List<ResumenArmaduraDto> GenerarResumenPorDiametro(List<InfoArmadura> armaduras)
        {
            // Groups are keyed on the exact double diameter and sorted ascending, so two values
            // that differ slightly form separate rows.
            return armaduras
                .GroupBy(a => a.DiametroMm)
                .OrderBy(g => g.Key)
                .Select(g =>
                {
                    // Buscar peso por metro en la tabla de constantes
                    var pesoPorMetro = SIConstants.PesoAceroPorDiametro.TryGetValue(g.Key, out var peso)
                        ? peso : 0;

                    // Length multiplies each record's length by its count; for example, 3 bars of
                    // 2.5 m add 7.5 m. Weight sums the stored totals rather than using the
                    // per-metre value looked up from the table.
                    return new ResumenArmaduraDto
                    {
                        DiametroTexto = $"Ø{g.Key:F0}",
                        DiametroMm = g.Key,
                        CantidadBarras = g.Sum(a => a.Cantidad),
                        LongitudTotalM = g.Sum(a => a.LongitudM * a.Cantidad),
                        PesoTotalKg = g.Sum(a => a.PesoTotalKg),
                        PesoPorMetro = pesoPorMetro
                    };
                })
                .ToList();
        }

        public List<ArmaduraPorHostDto> GenerarResumenPorHost(List<InfoArmadura> armaduras)
        {
            // Grouping uses the record's host name only, so different hosts that share a name are
            // merged into a single row.
            return armaduras
                .GroupBy(a => a.NombreHost)
                .OrderBy(g => g.Key)
                .Select(g => GenerarDtoHost(g))
                .ToList();
        }

        public double CalcularPesoTotal(List<InfoArmadura> armaduras)
        {
            // An empty list gives 0.
            return armaduras.Sum(a => a.PesoTotalKg);
        }

        // ------------------------------------------------------------------
        // Métodos privados
        // ------------------------------------------------------------------

        private InfoArmadura? ExtraerInfoBarDetalle(Element elemento)
        {
            // The record's host name is the element's own name, not the name of a host element.
            var info = new InfoArmadura
            {
                ElementoId = elemento.Id.ToLongValue(),
                NombreHost = elemento.Name,
                CategoriaHost = "BarDetalle",
                Forma = "Detalle/2D"
            };

            var parametroDiametro = elemento.LookupParameter(SIConstants.ParametroRebarBarDiameter)
                ?? elemento.get_Parameter(BuiltInParameter.REBAR_BAR_DIAMETER);

            if (parametroDiametro != null)
            {
                // Valor en pies → convertir a mm
                var diametroPies = parametroDiametro.AsDouble();
                // The parameter value is in feet, so multiplying by 0.3048 and then by 1000 gives
                // millimetres. For example, 0.0394 ft becomes about 12.01 mm, which rounds to 12.
                info.DiametroMm = diametroPies * SIConstants.PiesAMetros * 1000;
                info.DiametroMm = RedondearAIsoc(info.DiametroMm);
            }

            // Each detail element counts as one bar of 1 m in the diameter and host summaries.
            info.Cantidad = 1;
            info.LongitudM = 1;

            return info;
        }

        // Redondeo a los diámetros ISOC comunes
        private static double RedondearAIsoc(double diametroMm)
        {
            double[] isoc = { 6, 8, 10, 12, 16, 20, 25, 28, 32, 36, 40 };
            var menorDiferencia = double.MaxValue;
            var masProximo = diametroMm;
            // The comparison is strict, so on a tie the earlier and smaller size wins: 9 mm
            // becomes 8. Anything above 40 maps to 40, and anything below 6 maps to 6.
            foreach (var d in isoc)
            {
                var diferencia = System.Math.Abs(d - diametroMm);
                if (diferencia < menorDiferencia)
                {
                    menorDiferencia = diferencia;
                    masProximo = d;
                }
            }
            return masProximo;
        }

        private ArmaduraPorHostDto GenerarDtoHost(IGrouping<string, InfoArmadura> grupo)
        {
            // Category and level come from the first record only, on the assumption that every
            // record in the group shares them. The nested per-diameter breakdown is computed only
            // over this host's records.
            return new ArmaduraPorHostDto
            {
                NombreHost = grupo.Key,
                CategoriaHost = grupo.First().CategoriaHost,
                NivelHost = grupo.First().NivelHost,
                CantidadBarras = grupo.Sum(a => a.Cantidad),
                PesoTotalKg = grupo.Sum(a => a.PesoTotalKg),
                DetallePorDiametro = GenerarResumenPorDiametro(grupo.ToList())
            };
        }
    }
}

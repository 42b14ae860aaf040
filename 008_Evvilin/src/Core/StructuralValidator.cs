/*
 * Runs up to four independent checks over a flat list of structural elements and gathers their
 * findings into one result. Validar splits the list by category into beams, columns and footings,
 * then runs each check the configuration enables, reporting progress before each one and appending
 * findings to resultado.Hallazgos in step order. The beam-column and footing checks compare
 * positions in Revit's internal feet using one shared tolerance, while the dimension and level
 * checks scan the whole list against fixed thresholds. Sizes and distances shown in messages are
 * converted to metres through PiesAMetros. Any exception during the run is logged and returned as
 * a failed result instead of propagating.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Resources;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Evvilin.Structural.Models.StructuralIntelligence;

namespace Core;

/// <summary>
/// Servicio de validación estructural avanzada.
/// Detecta problemas de conexión, consistencia geométrica y anomalías
/// en el modelo estructural de Revit.
/// </summary>
public sealed class StructuralValidator : IStructuralValidationService
{
    /// <summary>
    /// Exact feet-to-metres factor; Revit's XYZ coordinates and the *Ft properties are in feet, so
    /// every length shown to the user is multiplied by it.
    /// </summary>
    private const double PiesAMetros = 0.3048;

    /// <summary>
    /// Realiza validación estructural completa.
    /// </summary>
    public Result2<ResultadoIntelligence> Validar(
        List<ElementoEstructural> elementos,
        ConfiguracionValidacionDto configuracion,
        IProgress<ProgresoOperacionDto>? progreso = null)
    {
        // The category split and every check sit inside the try, so a throw from any step becomes
        // FailureFromException instead of reaching the caller, and findings gathered before the
        // throw are discarded.
        try
        {
            // The timed scope wraps the whole run so the log records its duration; it is disposed
            // both on return and when an exception leaves the block.
            using (FileLogger.BeginTimedScope(ResourceStrings.GetString532()))
            {
            // TotalElementosProcesados counts every input element, including categories that no
            // category-specific step inspects.
            var resultado = new ResultadoIntelligence
            {
                Operacion = ResourceStrings.GetString533(),
                FechaInicio = DateTime.Now,
                TotalElementosProcesados = elementos.Count
            };

            // Beams, columns and footings are filtered once up front; elements of other categories
            // reach only the dimension and level checks, which take the full list.
            var vigas = elementos.Where(e => e.CategoriaEnum == CategoriaEstructural.Viga).ToList();
            var columnas = elementos.Where(e => e.CategoriaEnum == CategoriaEstructural.Columna).ToList();
            var fundaciones = elementos.Where(e => e.CategoriaEnum == CategoriaEstructural.Zapata).ToList();

            // pasoActual counts only the steps that actually run, so percentages climb in quarters
            // whichever steps are skipped: with only dimensions and levels enabled, the reports
            // are 25 and 50, and then the final report jumps to 100.
            int pasoActual = 0;
            const int totalPasos = 4;

            // Paso 1: Validar conexiones viga-columna
            if (configuracion.ValidarConexiones && vigas.Count > 0 && columnas.Count > 0)
            {
                // This step is skipped entirely when either list is empty, so beams with no
                // columns at all produce no connection findings, not one error per beam.
                progreso?.Report(new ProgresoOperacionDto
                {
                    Porcentaje = (++pasoActual * 100.0) / totalPasos,
                    Mensaje = ResourceStrings.GetString534(),
                    Estado = EstadoProcesamiento.EnProceso
                });

                // ToleranciaConexionFt is in feet and is also used by the footing check.
                var hallazgosConexion = ValidarConexionesVigaColumna(
                    vigas, columnas, configuracion.ToleranciaConexionFt);
                resultado.Hallazgos.AddRange(hallazgosConexion);
            }

            // Paso 2: Validar columnas sin fundación
            if (configuracion.ValidarFundaciones && columnas.Count > 0)
            {
                // This step runs even when there are no footings; the check itself turns that case
                // into one critical finding.
                progreso?.Report(new ProgresoOperacionDto
                {
                    Porcentaje = (++pasoActual * 100.0) / totalPasos,
                    Mensaje = ResourceStrings.GetString535(),
                    Estado = EstadoProcesamiento.EnProceso
                });

                var hallazgosFundacion = ValidarColumnasSinFundacion(
                    columnas, fundaciones, configuracion.ToleranciaConexionFt);
                resultado.Hallazgos.AddRange(hallazgosFundacion);
            }

            // Paso 3: Validar dimensiones anómalas
            if (configuracion.ValidarDimensiones)
            {
                progreso?.Report(new ProgresoOperacionDto
                {
                    Porcentaje = (++pasoActual * 100.0) / totalPasos,
                    Mensaje = ResourceStrings.GetString536(),
                    Estado = EstadoProcesamiento.EnProceso
                });

                // Unlike steps 1 and 2, this step and step 4 also run on an empty list, and then
                // they add no findings.
                var hallazgosDim = ValidarDimensionesAnomalas(elementos);
                resultado.Hallazgos.AddRange(hallazgosDim);
            }

            // Paso 4: Validar niveles
            if (configuracion.ValidarNiveles)
            {
                progreso?.Report(new ProgresoOperacionDto
                {
                    Porcentaje = (++pasoActual * 100.0) / totalPasos,
                    Mensaje = ResourceStrings.GetString537(),
                    Estado = EstadoProcesamiento.EnProceso
                });

                var hallazgosNivel = ValidarNivelesIncorrectos(elementos);
                resultado.Hallazgos.AddRange(hallazgosNivel);
            }

            // FechaFin is taken before the final progress report and the log line, so the interval
            // covers only the checks.
            resultado.FechaFin = DateTime.Now;

            // The closing report always says 100 and Completado, even when no step ran, and it
            // reads the error and warning counts from resultado after all findings have been
            // added.
            progreso?.Report(new ProgresoOperacionDto
            {
                Porcentaje = 100,
                Mensaje = $"{ResourceStrings.GetString538()}{resultado.Errores}{ResourceStrings.GetString298()}{resultado.Advertencias}{ResourceStrings.GetString299()}",
                Estado = EstadoProcesamiento.Completado
            });

                FileLogger.WriteInfo($"{ResourceStrings.GetString539()}{resultado.Hallazgos.Count}{ResourceStrings.GetString540()}{resultado.Errores}{ResourceStrings.GetString298()}{resultado.Advertencias}{ResourceStrings.GetString541()}");
                return Result2<ResultadoIntelligence>.Success(resultado);
            }
        }
        catch (Exception ex)
        {
            // The exception is both logged and wrapped into the failure result, so callers get a
            // failed Result2 instead of a throw.
            FileLogger.WriteException(ex, ResourceStrings.GetString542());
            return Result2<ResultadoIntelligence>.FailureFromException(ex);
        }
    }

    /// <summary>
    /// Valida que las vigas se conecten correctamente con las columnas.
    /// </summary>
    public List<HallazgoValidacion> ValidarConexionesVigaColumna(
        List<ElementoEstructural> vigas,
        List<ElementoEstructural> columnas,
        double toleranciaFt)
    {
        // Only columns with a centroid can match; each is paired with its centroid so
        // BuscarConexion can test plan distance against the centroid and height against that
        // column's own bounding box.
        var hallazgos = new List<HallazgoValidacion>();

        // Construir índice de posiciones de columnas
        var posicionesColumna = columnas
            .Where(c => c.CentroGeometrico != null)
            .Select(c => (columna: c, centro: c.CentroGeometrico!))
            .ToList();

        // Each beam end yields at most one error, so a beam resting on nothing gets two findings,
        // one per end, both with the same recommendation.
        foreach (var viga in vigas)
        {
            // Verificar inicio de viga
            if (viga.PuntoInicio != null)
            {
                // A null PuntoInicio skips the start check and, through the condition below, the
                // end check as well.
                var conexionInicio = BuscarConexion(viga.PuntoInicio, posicionesColumna, toleranciaFt);
                if (!conexionInicio)
                {
                    hallazgos.Add(new HallazgoValidacion
                    {
                        Severidad = SeveridadValidacion.Error,
                        TipoValidacion = TipoValidacion.ConexionVigaColumna,
                        Mensaje = ResourceStrings.GetString543(),
                        NombreElemento = viga.ToString(),
                        ElementoId = viga.ElementoId,
                        Ubicacion = FormatearUbicacion(viga.PuntoInicio),
                        Recomendacion = ResourceStrings.GetString544()
                    });
                }
            }

            // Verificar fin de viga
            if (viga.PuntoFin != null && viga.PuntoInicio != null &&
                viga.PuntoFin.DistanceTo(viga.PuntoInicio) > 0.01)
            {
                // The end is checked only when it lies more than 0.01 ft (about 3 mm) from the
                // start, so a zero-length beam is reported at most once.
                var conexionFin = BuscarConexion(viga.PuntoFin, posicionesColumna, toleranciaFt);
                if (!conexionFin)
                {
                    hallazgos.Add(new HallazgoValidacion
                    {
                        Severidad = SeveridadValidacion.Error,
                        TipoValidacion = TipoValidacion.ConexionVigaColumna,
                        Mensaje = ResourceStrings.GetString545(),
                        NombreElemento = viga.ToString(),
                        ElementoId = viga.ElementoId,
                        Ubicacion = FormatearUbicacion(viga.PuntoFin),
                        Recomendacion = ResourceStrings.GetString544()
                    });
                }
            }
        }

        // Resumen
        if (hallazgos.Count == 0 && vigas.Count > 0)
        {
            // The info summary is added whenever no end failed, including when every beam lacked
            // PuntoInicio and nothing was actually checked.
            hallazgos.Add(new HallazgoValidacion
            {
                Severidad = SeveridadValidacion.Info,
                TipoValidacion = TipoValidacion.ConexionVigaColumna,
                Mensaje = $"{ResourceStrings.GetString546()}{vigas.Count}{ResourceStrings.GetString547()}"
            });
        }

        return hallazgos;
    }

    /// <summary>
    /// Valida que cada columna de la planta más baja tenga fundación.
    /// </summary>
    public List<HallazgoValidacion> ValidarColumnasSinFundacion(
        List<ElementoEstructural> columnas,
        List<ElementoEstructural> fundaciones,
        double toleranciaFt)
    {
        var hallazgos = new List<HallazgoValidacion>();

        // With no footings the method returns one critical finding for all columns rather than one
        // per column; with neither columns nor footings it returns an empty list.
        if (fundaciones.Count == 0)
        {
            if (columnas.Count > 0)
            {
                hallazgos.Add(new HallazgoValidacion
                {
                    Severidad = SeveridadValidacion.Critico,
                    TipoValidacion = TipoValidacion.ColumnasSinFundacion,
                    Mensaje = $"{ResourceStrings.GetString548()}{columnas.Count}{ResourceStrings.GetString549()}",
                    Recomendacion = ResourceStrings.GetString550()
                });
            }
            return hallazgos;
        }

        // Seleccionar las columnas de base (cerca de la elevación mínima)
        var elevacionMinimaColumnas = columnas.Min(c => c.ElevacionInferiorFt);
        // Base columns are those whose bottom lies strictly within twice the tolerance of the
        // lowest column bottom: with tolerance 0.5 ft and lowest bottom 0, a column at 0.9 ft is
        // included and one at 1.0 ft is not. Min throws on an empty column list, so callers must
        // pass at least one column whenever footings exist; Validar ensures this by skipping the
        // step.
        var columnasBase = columnas
            .Where(c => Math.Abs(c.ElevacionInferiorFt - elevacionMinimaColumnas) < toleranciaFt * 2)
            .ToList();

        // Construir índice de posiciones de fundaciones
        var posicionesFundacion = fundaciones
            .Where(f => f.CentroGeometrico != null)
            .Select(f => f.CentroGeometrico!)
            .ToList();

        foreach (var columna in columnasBase)
        {
            // The base point falls back to the centroid when the column has no start point; a
            // column with neither is skipped without any finding.
            var puntoBase = columna.PuntoInicio ?? columna.CentroGeometrico;
            if (puntoBase == null) continue;

            // Both points are flattened to Z = 0, so only plan distance counts: a footing centroid
            // 0.3 ft away in plan matches with tolerance 0.5 ft whatever its depth below the
            // column.
            var puntoBase2D = new XYZ(puntoBase.X, puntoBase.Y, 0);

            var tieneFundacion = posicionesFundacion.Any(f =>
            {
                var f2D = new XYZ(f.X, f.Y, 0);
                return puntoBase2D.DistanceTo(f2D) <= toleranciaFt;
            });

            if (!tieneFundacion)
            {
                hallazgos.Add(new HallazgoValidacion
                {
                    Severidad = SeveridadValidacion.Error,
                    TipoValidacion = TipoValidacion.ColumnasSinFundacion,
                    Mensaje = ResourceStrings.GetString551(),
                    NombreElemento = columna.ToString(),
                    ElementoId = columna.ElementoId,
                    Ubicacion = FormatearUbicacion(puntoBase),
                    Recomendacion = ResourceStrings.GetString552()
                });
            }
        }

        // The summary counts base columns only, and it is added whenever none failed, even if
        // every one was skipped for lacking a point.
        if (hallazgos.Count == 0 && columnasBase.Count > 0)
        {
            hallazgos.Add(new HallazgoValidacion
            {
                Severidad = SeveridadValidacion.Info,
                TipoValidacion = TipoValidacion.ColumnasSinFundacion,
                Mensaje = $"{ResourceStrings.GetString553()}{columnasBase.Count}{ResourceStrings.GetString554()}"
            });
        }

        return hallazgos;
    }

    /// <summary>
    /// Detecta dimensiones anómalas en elementos estructurales.
    /// </summary>
    public List<HallazgoValidacion> ValidarDimensionesAnomalas(List<ElementoEstructural> elementos)
    {
        // Thresholds are the metric limits 50 mm and 30 m in feet (0.05 / 0.3048 = 0.164042 and 30
        // / 0.3048 = 98.4252).
        var hallazgos = new List<HallazgoValidacion>();

        // Dimensiones mínimas razonables (50mm = ~0.164 ft)
        const double dimensionMinFt = 0.164042; // 50mm
        // Dimensiones máximas razonables (30m = ~98.4 ft)
        const double dimensionMaxFt = 98.4252; // 30m

        foreach (var elemento in elementos)
        {
            // Elements without a bounding box are skipped by every check here, although the checks
            // read AnchoFt, LargoFt and AltoFt rather than the box.
            if (elemento.BoundingBox == null) continue;

            // Verificar dimensiones mínimas
            var dimMaxPieza = Math.Max(Math.Max(elemento.AnchoFt, elemento.LargoFt), elemento.AltoFt);

            // The largest of the three sizes decides both limits, so an element counts as too
            // small only when all three are under 50 mm; a zero maximum is excluded, so an element
            // whose sizes are all zero is never flagged.
            if (dimMaxPieza < dimensionMinFt && dimMaxPieza > 0)
            {
                hallazgos.Add(new HallazgoValidacion
                {
                    Severidad = SeveridadValidacion.Advertencia,
                    TipoValidacion = TipoValidacion.DimensionAnomala,
                    Mensaje = $"{ResourceStrings.GetString555()}{(dimMaxPieza * PiesAMetros).ToString(ResourceStrings.GetString229())}{ResourceStrings.GetString494()}",
                    NombreElemento = elemento.ToString(),
                    ElementoId = elemento.ElementoId,
                    Recomendacion = ResourceStrings.GetString556()
                });
            }

            // Verificar dimensiones máximas
            if (dimMaxPieza > dimensionMaxFt)
            {
                // The two size limits exclude each other, so an element gets at most one size
                // warning, but it can also get the slenderness warning below.
                hallazgos.Add(new HallazgoValidacion
                {
                    Severidad = SeveridadValidacion.Advertencia,
                    TipoValidacion = TipoValidacion.DimensionAnomala,
                    Mensaje = $"{ResourceStrings.GetString557()}{(dimMaxPieza * PiesAMetros).ToString(ResourceStrings.GetString58())}{ResourceStrings.GetString494()}",
                    NombreElemento = elemento.ToString(),
                    ElementoId = elemento.ElementoId,
                    Recomendacion = ResourceStrings.GetString558()
                });
            }

            // Verificar relación dimensional extrema (ej: columna muy delgada o muy alta)
            if (elemento.CategoriaEnum == CategoriaEstructural.Columna &&
                elemento.AnchoFt > 0 && elemento.AltoFt > 0)
            {
                // Slenderness divides the larger of AltoFt and AnchoFt by the smaller, so the
                // ratio is at least 1, and LargoFt plays no part. Width 0.5 ft with height 4 ft
                // gives 8, which is above 6 and warns, while 0.5 by 3 gives exactly 6 and passes.
                // The positivity check above keeps the divisor non-zero.
                var relacion = Math.Max(elemento.AltoFt, elemento.AnchoFt) / Math.Min(elemento.AltoFt, elemento.AnchoFt);
                if (relacion > 6) // Relación mayor a 6:1
                {
                    hallazgos.Add(new HallazgoValidacion
                    {
                        Severidad = SeveridadValidacion.Advertencia,
                        TipoValidacion = TipoValidacion.DimensionAnomala,
                        Mensaje = $"{ResourceStrings.GetString559()}{relacion.ToString(ResourceStrings.GetString58())}{ResourceStrings.GetString560()}",
                        NombreElemento = elemento.ToString(),
                        ElementoId = elemento.ElementoId,
                        Recomendacion = ResourceStrings.GetString561()
                    });
                }
            }
        }

        return hallazgos;
    }

    /// <summary>
    /// Detecta niveles asignados incorrectamente.
    /// </summary>
    public List<HallazgoValidacion> ValidarNivelesIncorrectos(List<ElementoEstructural> elementos)
    {
        var hallazgos = new List<HallazgoValidacion>();
        // 20 mm in feet (0.02 / 0.3048); the flag threshold below is ten times this, about 0.656
        // ft or 200 mm.
        const double toleranciaElevacionFt = 0.0656168; // ~20mm

        // Agrupar por nivel
        var porNivel = elementos
            .Where(e => !string.IsNullOrEmpty(e.Nivel) && e.BoundingBox != null)
            .GroupBy(e => e.Nivel!);

        // Only elements with both a level name and a bounding box are grouped, and names are
        // matched exactly, case included; an element with a level but no box appears in neither
        // this check nor the no-level count.
        foreach (var grupoNivel in porNivel)
        {
            var elementosNivel = grupoNivel.ToList();
            // A level with a single element is skipped, since that element would always equal its
            // own median.
            if (elementosNivel.Count < 2) continue;

            // Verificar consistencia de elevación dentro del nivel
            var elevaciones = elementosNivel
                .Select(e => e.ElevacionInferiorFt)
                .OrderBy(e => e)
                .ToList();

            // Calcular elevación mediana como referencia
            var elevacionMediana = elevaciones[elevaciones.Count / 2];

            // The reference is the sorted bottom at index Count / 2, the upper middle for even
            // counts: bottoms 0, 0, 10 and 10.1 give 10, so both elements at 0 are flagged and the
            // other two are not.
            foreach (var elemento in elementosNivel)
            {
                // Only the bottom elevation is compared, so a tall element whose bottom matches
                // the others on its level is never flagged.
                var diferencia = Math.Abs(elemento.ElevacionInferiorFt - elevacionMediana);

                // Si la diferencia es mayor a 10x la tolerancia, es sospechoso
                if (diferencia > toleranciaElevacionFt * 10)
                {
                    hallazgos.Add(new HallazgoValidacion
                    {
                        Severidad = SeveridadValidacion.Advertencia,
                        TipoValidacion = TipoValidacion.NivelIncorrecto,
                        Mensaje = $"{ResourceStrings.GetString562()}{grupoNivel.Key}{ResourceStrings.GetString563()}{(diferencia * PiesAMetros).ToString(ResourceStrings.GetString229())}{ResourceStrings.GetString494()}",
                        NombreElemento = elemento.ToString(),
                        ElementoId = elemento.ElementoId,
                        Recomendacion = ResourceStrings.GetString564()
                    });
                }
            }
        }

        // Elementos sin nivel asignado
        var sinNivel = elementos.Where(e => string.IsNullOrEmpty(e.Nivel)).ToList();
        // All elements without a level share one warning that carries only their count and no
        // element id.
        if (sinNivel.Count > 0)
        {
            hallazgos.Add(new HallazgoValidacion
            {
                Severidad = SeveridadValidacion.Advertencia,
                TipoValidacion = TipoValidacion.NivelIncorrecto,
                Mensaje = $"{sinNivel.Count}{ResourceStrings.GetString565()}",
                Recomendacion = ResourceStrings.GetString566()
            });
        }

        return hallazgos;
    }

    // ============ Métodos auxiliares ============

    /// <summary>
    /// Busca si un punto tiene una columna conectada dentro de la tolerancia.
    /// </summary>
    private static bool BuscarConexion(
        XYZ punto,
        List<(ElementoEstructural columna, XYZ centro)> posicionesColumna,
        double toleranciaFt)
    {
        // Returns true at the first column that matches. A match needs the plan distance to the
        // column centroid within tolerance, and the point's Z inside the column's bounding-box
        // height range widened by the tolerance at both ends; a column without a bounding box
        // never matches. With tolerance 1 ft and a box from Z 0 to 10, a point 0.8 ft away in plan
        // at Z 10.5 connects.
        foreach (var (columna, centro) in posicionesColumna)
        {
            // Distancia horizontal (ignorar Z para vigas que pueden estar a media altura)
            var distHorizontal = Math.Sqrt(
                Math.Pow(punto.X - centro.X, 2) + Math.Pow(punto.Y - centro.Y, 2));

            // Verificar si la altura del punto está dentro del rango de la columna
            var puntoEnAltura = columna.BoundingBox != null &&
                punto.Z >= columna.BoundingBox.Min.Z - toleranciaFt &&
                punto.Z <= columna.BoundingBox.Max.Z + toleranciaFt;

            if (distHorizontal <= toleranciaFt && puntoEnAltura)
                return true;
        }

        // An empty column list, or no column in range, means the end has no connection.
        return false;
    }

    /// <summary>
    /// Formatea un punto Revit como ubicación legible en metros.
    /// </summary>
    private static string FormatearUbicacion(XYZ punto)
    {
        // Coordinates are converted from feet to metres; the number format and the text around and
        // between the values come from resources, so the output's exact form depends on them.
        var x = punto.X * PiesAMetros;
        var y = punto.Y * PiesAMetros;
        var z = punto.Z * PiesAMetros;
        var formato = ResourceStrings.GetString175();
        return $"{ResourceStrings.GetString319()}{x.ToString(formato)}{ResourceStrings.GetString125()}{y.ToString(formato)}{ResourceStrings.GetString125()}{z.ToString(formato)}{ResourceStrings.GetString320()}";
    }
}

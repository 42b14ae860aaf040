/*
 * Runs up to four independent quality checks over a list of structural elements and gathers their
 * findings into one result: family and type naming, required parameters left empty, coincident
 * elements of equal size, and elements without a material. VerificarCalidad is the entry point; it
 * runs each enabled check in a fixed order, reports progress before each one, and appends that
 * check's findings to the shared result. The four check methods are public and stateless, so each
 * can also be called on its own. Any exception from any check is logged and turned into a failed
 * result instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Resources;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Evvilin.Structural.Localization;
using Evvilin.Structural.Models.StructuralIntelligence;

namespace Core
{
    /// <summary>
    /// Servicio de verificación de calidad BIM (ISO 19650) para elementos estructurales.
    /// Detecta duplicados, nomenclatura incorrecta y parámetros faltantes.
    /// </summary>
    public sealed class QualityCheckService : IBimQualityService
    {
        /// <summary>
        /// Ejecuta una verificación de calidad completa sobre un conjunto de elementos estructurales.
        /// </summary>
        /// <param name="elementos">Lista de elementos estructurales a verificar.</param>
        /// <param name="configuracion">Configuración de QA con checks habilitados.</param>
        /// <param name="progreso">Proveedor de progreso.</param>
        /// <returns>Resultado completo con todos los hallazgos de calidad.</returns>
        public Result2<ResultadoIntelligence> VerificarCalidad(
            List<ElementoEstructural> elementos,
            ConfiguracionQADto configuracion,
            IProgress<ProgresoOperacionDto>? progreso = null)
        {
            // A single try covers every check, so one exception anywhere discards the findings
            // already gathered and returns only the failure.
            try
            {
                // The timed log scope is disposed when the try block ends, so its timing covers
                // all checks and the final progress report.
                using var correlacion = FileLogger.BeginTimedScope(Loc.BimQuality_Operacion);

                // The start time is taken before any check runs, and the total is the full input
                // count, including elements that some checks later skip.
                var resultado = new ResultadoIntelligence
                {
                    Operacion = Loc.BimQuality_Operacion,
                    FechaInicio = DateTime.Now,
                    TotalElementosProcesados = elementos.Count
                };

                // Counts only the checks that actually run, so the percentage moves forward solely
                // for enabled checks.
                int pasoActual = 0;
                // The denominator stays at 4 even when checks are disabled. With only the
                // parameter and material checks enabled, progress reads 25% and then 50%, and the
                // final report jumps to 100%.
                int totalPasos = 4; // Una etapa por check

                // Check 1: Nomenclatura (ISO 19650)
                if (configuracion.VerificarNomenclatura)
                {
                    // The pre-increment runs before the division, so the first enabled check
                    // reports 1/4·100 = 25, not 0. Each report is sent before its check starts.
                    progreso?.Report(new ProgresoOperacionDto
                    {
                        Porcentaje = ++pasoActual / (double)totalPasos * 100,
                        Mensaje = Loc.BimQuality_VerificandoNomenclatura,
                        Estado = EstadoProcesamiento.EnProceso
                    });

                    // Family names are matched against the configured prefixes. An empty prefix
                    // list makes every family a violation.
                    var hallazgosNomenclatura = VerificarNomenclatura(elementos, configuracion.PrefijosPermitidos);
                    // Findings are appended in check order, so the result lists naming, then
                    // parameters, then duplicates, then materials.
                    resultado.Hallazgos.AddRange(hallazgosNomenclatura);
                }

                // Check 2: Parámetros Faltantes
                if (configuracion.VerificarParametros)
                {
                    // Same progress step as the naming check. It shows 25 or 50 depending on
                    // whether that check ran.
                    progreso?.Report(new ProgresoOperacionDto
                    {
                        Porcentaje = ++pasoActual / (double)totalPasos * 100,
                        Mensaje = Loc.BimQuality_VerificandoParametros,
                        Estado = EstadoProcesamiento.EnProceso
                    });

                    // Elements without an underlying Revit element are skipped here, and the
                    // counts in the messages use only the elements checked.
                    var hallazgosParametros = VerificarParametros(elementos, configuracion.ParametrosRequeridos);
                    resultado.Hallazgos.AddRange(hallazgosParametros);
                }

                // Check 3: Elementos Duplicados
                if (configuracion.VerificarDuplicados)
                {
                    // The duplicate check has no settings. It relies only on each element's centre
                    // point and its three dimensions.
                    progreso?.Report(new ProgresoOperacionDto
                    {
                        Porcentaje = ++pasoActual / (double)totalPasos * 100,
                        Mensaje = Loc.BimQuality_DetectandoDuplicados,
                        Estado = EstadoProcesamiento.EnProceso
                    });

                    // Pairwise comparison inside each category and level group, so cost grows with
                    // the square of the group size.
                    var hallazgosDuplicados = DetectarDuplicados(elementos);
                    resultado.Hallazgos.AddRange(hallazgosDuplicados);
                }

                // Check 4: Materiales
                if (configuracion.VerificarMateriales)
                {
                    // The material check runs last. When all four checks are enabled, its report
                    // reads 100% just before the completion report.
                    progreso?.Report(new ProgresoOperacionDto
                    {
                        Porcentaje = ++pasoActual / (double)totalPasos * 100,
                        Mensaje = Loc.BimQuality_VerificandoMateriales,
                        Estado = EstadoProcesamiento.EnProceso
                    });

                    // Material is judged only from the element's Material text, with no Revit
                    // lookup.
                    var hallazgosMateriales = VerificarMateriales(elementos);
                    resultado.Hallazgos.AddRange(hallazgosMateriales);
                }

                // The end time is stamped after the last check and before the completion report.
                resultado.FechaFin = DateTime.Now;

                // This report is always 100% and Completado, even when no check was enabled and no
                // earlier report was sent.
                progreso?.Report(new ProgresoOperacionDto
                {
                    Porcentaje = 100,
                    Mensaje = Loc.BimQuality_Completada(resultado.Errores, resultado.Advertencias),
                    Estado = EstadoProcesamiento.Completado
                });

                // Logs the total number of findings, which includes the summary and all-clear Info
                // entries the checks add.
                FileLogger.WriteInfo(Loc.BimQuality_ResultadoHallazgos(resultado.Hallazgos.Count));

                // Reached only when every enabled check finished without throwing.
                return Result2<ResultadoIntelligence>.Success(resultado);
            }
            catch (Exception ex)
            {
                // The exception is logged before it is wrapped, so the log keeps the stack trace
                // even if the caller drops the result.
                FileLogger.WriteException(ex, Loc.BimQuality_ErrorVerificarCalidad);
                // The partly filled result is not returned. Callers get only the failure built
                // from the exception.
                return Result2<ResultadoIntelligence>.FailureFromException(ex);
            }
        }

        /// <summary>
        /// Verifica las convenciones de nomenclatura basadas en prefijos ISO 19650.
        /// </summary>
        /// <param name="elementos">Elementos a verificar.</param>
        /// <param name="prefijosPermitidos">Prefijos de nomenclatura aceptados.</param>
        /// <returns>Lista de hallazgos de nomenclatura.</returns>
        /// @ai:inicio_bloque name="VerificarNomenclatura" obj="Comprobar nombres de familias contra prefijos ISO 19650" deps="ElementoEstructural.Familia"
        public List<HallazgoValidacion> VerificarNomenclatura(
            List<ElementoEstructural> elementos,
            List<string> prefijosPermitidos)
        {
            // Family naming is judged once per distinct family name, while type naming is judged
            // once per element.
            var hallazgos = new List<HallazgoValidacion>();

            // Analizar nombres únicos de familias
            var familias = elementos
                .Where(e => !string.IsNullOrWhiteSpace(e.Familia))
                .Select(e => e.Familia)
                .Distinct()
                .ToList();

            // Counts every family without a prefix, including those beyond the reporting cap. It
            // drives the summary and all-clear findings below.
            int contadorViolaciones = 0;
            // Collects the names of failing families. Its length sets the 20-item cap on
            // individual findings.
            var nombresViolaciones = new List<string>();

            // Distinct is case-sensitive, so "ABC" and "abc" are checked and reported as two
            // families.
            foreach (var familia in familias)
            {
                // The prefix match ignores case, so with the prefix "EST", the family
                // "est_Columna" passes.
                bool tieneAlMenosUnPrefijo = prefijosPermitidos.Any(prefijo =>
                    familia!.StartsWith(prefijo, StringComparison.OrdinalIgnoreCase));

                // A family fails only if it starts with none of the allowed prefixes. Where it
                // fails inside the name does not matter.
                if (!tieneAlMenosUnPrefijo)
                {
                    contadorViolaciones++;
                    // The name list is filled before the cap test, so the 21st violation makes
                    // Count 21 and is left out of the individual findings.
                    nombresViolaciones.Add(familia!);

                    // Solo reportar las primeras 20 violaciones individuales para no saturar
                    if (nombresViolaciones.Count <= 20)
                    {
                        // Family findings carry no ElementoId because one name can cover many
                        // elements. The recommendation lists every allowed prefix.
                        hallazgos.Add(new HallazgoValidacion
                        {
                            Severidad = SeveridadValidacion.Advertencia,
                            TipoQA = TipoCheckQA.NamingConvention,
                            Mensaje = $"Familia no cumple convención de nomenclatura: \"{familia}\"",
                            NombreElemento = familia,
                            Recomendacion = $"La familia debería comenzar con alguno de los prefijos: {string.Join(", ", prefijosPermitidos)}"
                        });
                    }
                }
            }

            // Verificar tipos individuales también
            foreach (var elemento in elementos)
            {
                // Elements with a blank type are skipped without a finding. A missing type is not
                // treated as a naming fault.
                if (string.IsNullOrWhiteSpace(elemento.Tipo))
                    continue;

                // Verificar que el tipo no tenga caracteres prohibidos
                if (ContieneCaracteresProhibidos(elemento.Tipo!))
                {
                    // Types are not deduplicated or capped, so 50 elements sharing a bad type name
                    // produce 50 findings, each with its own ElementoId.
                    hallazgos.Add(new HallazgoValidacion
                    {
                        Severidad = SeveridadValidacion.Advertencia,
                        TipoQA = TipoCheckQA.NamingConvention,
                        Mensaje = $"Tipo contiene caracteres no estándar: \"{elemento.Tipo}\"",
                        NombreElemento = elemento.ToString(),
                        ElementoId = elemento.ElementoId,
                        Recomendacion = "Eliminar caracteres especiales del nombre del tipo"
                    });
                }
            }

            // Si hay más de 20 violaciones, agregar hallazgo resumen
            if (contadorViolaciones > 20)
            {
                // Only violations beyond the first 20 are summarised. With 27 failing families, 20
                // individual findings appear and this message reports 7 more.
                hallazgos.Add(new HallazgoValidacion
                {
                    Severidad = SeveridadValidacion.Info,
                    TipoQA = TipoCheckQA.NamingConvention,
                    Mensaje = $"Se encontraron {contadorViolaciones - 20} familias adicionales sin prefijo ISO 19650"
                });
            }

            // Todas las familias cumplen la convención
            if (contadorViolaciones == 0 && familias.Count > 0)
            {
                // The all-clear finding is added only when at least one family was checked and
                // none failed. Bad type names do not block it.
                hallazgos.Add(new HallazgoValidacion
                {
                    Severidad = SeveridadValidacion.Info,
                    TipoQA = TipoCheckQA.NamingConvention,
                    Mensaje = $"{ResourceStrings.GetString308()}{familias.Count}{ResourceStrings.GetString309()}"
                });
            }

            // Empty only when the input has no named families and no type has forbidden
            // characters.
            return hallazgos;
        }
        /// <summary>
        /// Verifica parámetros requeridos faltantes en los elementos.
        /// </summary>
        /// <param name="elementos">Elementos a verificar.</param>
        /// <param name="parametrosRequeridos">Nombres de parámetros que deben existir.</param>
        /// <returns>Lista de hallazgos de parámetros faltantes.</returns>
        /// @ai:inicio_bloque name="VerificarParametros" obj="Detectar parámetros faltantes en elementos" deps="Parameter.LookupParameter"
        public List<HallazgoValidacion> VerificarParametros(
            List<ElementoEstructural> elementos,
            List<string> parametrosRequeridos)
        {
            // Findings are grouped per parameter name, not per element, so no finding here carries
            // an ElementoId.
            var hallazgos = new List<HallazgoValidacion>();

            // Rastrear parámetros faltantes por nombre
            var faltantesPorParametro = new Dictionary<string, int>();
            // Every required name starts at zero, so the later indexer increments never meet a
            // missing key.
            foreach (var parametro in parametrosRequeridos)
            {
                // The indexer assignment tolerates repeated names in the required list by
                // overwriting them with zero.
                faltantesPorParametro[parametro] = 0;
            }

            int elementosVerificados = 0;
            // Every element is checked against every required name, so cost is elements ×
            // parameters lookups.
            foreach (var elemento in elementos)
            {
                // Elements with no Revit element are skipped and never counted as missing
                // anything.
                if (elemento.ElementoRevit == null)
                    continue;
                elementosVerificados++;

                // Each required name is looked up by its name, so a parameter with a different
                // spelling counts as missing.
                foreach (var nombreParam in parametrosRequeridos)
                {
                    // LookupParameter returns null when the element has no parameter with that
                    // name.
                    var param = elemento.ElementoRevit.LookupParameter(nombreParam);
                    // A parameter that is absent, or present but with no value set, counts as
                    // missing.
                    if (param == null || !param.HasValue)
                    {
                        // Counted once per element per required name, so the total for a name is
                        // at most the number of elements checked.
                        faltantesPorParametro[nombreParam]++;
                    }
                    else if (param.StorageType == StorageType.String &&
                        string.IsNullOrWhiteSpace(param.AsString()))
                    {
                        // A string parameter that holds only whitespace is also counted as
                        // missing. Numeric and id parameters that have a value always pass.
                        faltantesPorParametro[nombreParam]++;
                    }
                }
            }

            // Reportar parámetros con faltantes
            foreach (var kvp in faltantesPorParametro)
            {
                // Parameters with no gaps produce no finding of their own. They only feed the
                // all-clear check below.
                if (kvp.Value > 0)
                {
                    // The threshold uses integer division. With 7 elements the limit is 3, so 4
                    // gaps give Advertencia and 3 gaps give Info.
                    hallazgos.Add(new HallazgoValidacion
                    {
                        Severidad = kvp.Value > elementosVerificados / 2 ? SeveridadValidacion.Advertencia : SeveridadValidacion.Info,
                        TipoQA = TipoCheckQA.ParametroFaltante,
                        Mensaje = $"Parámetro \"{kvp.Key}\" está vacío o no existe en {kvp.Value} de {elementosVerificados} elementos",
                        Recomendacion = $"Completar el parámetro \"{kvp.Key}\" en todos los elementos estructurales"
                    });
                }
            }

            // Verificar si todos los parámetros requeridos están completos
            int totalElementosConFaltantes = faltantesPorParametro.Count(kvp => kvp.Value == 0);
            // Fires only when every counted parameter has zero gaps and at least one parameter was
            // required. An empty required list gives no findings at all.
            if (totalElementosConFaltantes == parametrosRequeridos.Count && parametrosRequeridos.Count > 0)
            {
                // The all-clear is added alongside nothing else, because any gap would have
                // stopped this condition from holding.
                hallazgos.Add(new HallazgoValidacion
                {
                    Severidad = SeveridadValidacion.Info,
                    TipoQA = TipoCheckQA.ParametroFaltante,
                    Mensaje = "Todos los parámetros requeridos están completos en todos los elementos"
                });
            }

            // Empty when the required list is empty or when parameters have gaps below the
            // all-clear condition.
            return hallazgos;
        }

        /// <summary>
        /// Detecta elementos posiblemente duplicados por posición solapada y dimensiones idénticas.
        /// </summary>
        /// <param name="elementos">Elementos a verificar.</param>
        /// <returns>Lista de hallazgos de duplicados.</returns>
        /// @ai:inicio_bloque name="DetectarDuplicados" obj="Detectar elementos con posición solapada" deps="ElementoEstructural.CentroGeometrico"
        public List<HallazgoValidacion> DetectarDuplicados(List<ElementoEstructural> elementos)
        {
            // Each duplicate pair yields one Error finding, which names the later element of the
            // pair.
            var hallazgos = new List<HallazgoValidacion>();
            // Holds the ids already flagged as copies, so an element is reported once and is never
            // used as the original of another pair.
            var elementosDuplicadosIds = new HashSet<long>();

            // Agrupar elementos por categoría y nivel
            var grupos = elementos
                .Where(e => e.CentroGeometrico != null)
                .GroupBy(e => (e.CategoriaEnum, e.Nivel ?? Loc.GEN_LblSinNivel));

            // Revit stores lengths in feet, so 0.01 ft is about 3.05 mm. The same tolerance is
            // used for the centre distance and for each dimension.
            const double tolerancia = 0.01; // ~3mm de tolerancia (1 pie ≈ 0.3048 m)

            // Elements without a centre point were dropped before grouping. Elements of different
            // categories or levels are never compared, even at the same point.
            foreach (var grupo in grupos)
            {
                // The group is materialised so it can be indexed by the nested loops.
                var elementosGrupo = grupo.ToList();

                // Each unordered pair is visited once, because j always starts after i.
                for (int i = 0; i < elementosGrupo.Count; i++)
                {
                    // An element already flagged as a copy is not used as a reference, so chains
                    // are not reported twice.
                    if (elementosDuplicadosIds.Contains(elementosGrupo[i].ElementoId))
                        continue;

                    // Example: A, B and C share a point and size. With i=A, both B and C are
                    // flagged against A, and later passes skip them.
                    for (int j = i + 1; j < elementosGrupo.Count; j++)
                    {
                        // Skipping flagged partners keeps each copy tied to the first matching
                        // original.
                        if (elementosDuplicadosIds.Contains(elementosGrupo[j].ElementoId))
                            continue;

                        // Straight-line distance between centre points, in internal feet. The
                        // null-forgiving operators rest on the filter applied before grouping.
                        var distancia = elementosGrupo[i].CentroGeometrico!.DistanceTo(elementosGrupo[j].CentroGeometrico!);
                        // The comparison is strict, so centres exactly 0.01 ft apart are not
                        // treated as coincident.
                        if (distancia < tolerancia)
                        {
                            // All three dimensions must agree within tolerance. A beam and a
                            // shorter beam centred on the same point are not flagged.
                            bool dimensionesIguales = Math.Abs(elementosGrupo[i].AnchoFt - elementosGrupo[j].AnchoFt) < tolerancia &&
                                                      Math.Abs(elementosGrupo[i].LargoFt - elementosGrupo[j].LargoFt) < tolerancia &&
                                                      Math.Abs(elementosGrupo[i].AltoFt - elementosGrupo[j].AltoFt) < tolerancia;

                            // Coincident elements of different size produce no finding at all.
                            if (dimensionesIguales)
                            {
                                // Only the later element j is flagged. Element i stays unflagged
                                // and can still match others.
                                elementosDuplicadosIds.Add(elementosGrupo[j].ElementoId);
                                // The location is converted from feet to metres with 0.3048 and
                                // shown to one decimal place. For example, X = 10 ft prints as
                                // 3.0.
                                hallazgos.Add(new HallazgoValidacion
                                {
                                    Severidad = SeveridadValidacion.Error,
                                    TipoQA = TipoCheckQA.ElementoDuplicado,
                                    Mensaje = "Elemento duplicado detectado",
                                    NombreElemento = $"{elementosGrupo[j]}{ResourceStrings.GetString317()}{elementosGrupo[i]}{ResourceStrings.GetString127()}",
                                    ElementoId = elementosGrupo[j].ElementoId,
                                    Ubicacion = elementosGrupo[j].CentroGeometrico is null ? Loc.GEN_LblSinUbicacion : $"({elementosGrupo[j].CentroGeometrico!.X * SIConstants.PiesAMetros:F1}, {elementosGrupo[j].CentroGeometrico!.Y * SIConstants.PiesAMetros:F1}, {elementosGrupo[j].CentroGeometrico!.Z * SIConstants.PiesAMetros:F1}) m",
                                    Recomendacion = "Verificar si ambos elementos son necesarios o eliminar el duplicado"
                                });
                            }
                        }
                    }
                }
            }

            // The all-clear depends on the flagged set, not on the findings list, and needs at
            // least one input element.
            if (elementosDuplicadosIds.Count == 0 && elementos.Count > 0)
            {
                // The count in this message covers every input element, including those skipped
                // for having no centre point.
                hallazgos.Add(new HallazgoValidacion
                {
                    Severidad = SeveridadValidacion.Info,
                    TipoQA = TipoCheckQA.ElementoDuplicado,
                    Mensaje = $"Análisis completado: {elementos.Count} elementos verificados, sin duplicados detectados"
                });
            }

            // Empty only when the input list is empty.
            return hallazgos;
        }

        /// <summary>
        /// Verifica que los elementos estructurales tengan material asignado.
        /// </summary>
        /// <param name="elementos">Elementos a verificar.</param>
        /// <returns>Lista de hallazgos de materiales faltantes.</returns>
        /// @ai:inicio_bloque name="VerificarMateriales" obj="Verificar materiales asignados en elementos estructurales" deps="ElementoEstructural.Material"
        public List<HallazgoValidacion> VerificarMateriales(List<ElementoEstructural> elementos)
        {
            // Unlike the other checks, materials need no configuration and are read from each
            // element's Material text.
            var hallazgos = new List<HallazgoValidacion>();

            // Counts every element lacking a material, beyond the 15 reported individually.
            int sinMaterial = 0;
            // Elements are taken in input order, so the first 15 in the list are the ones named
            // individually.
            foreach (var elemento in elementos)
            {
                // A null, empty or whitespace-only material all count as unassigned.
                if (string.IsNullOrWhiteSpace(elemento.Material))
                {
                    // The count is raised before the cap test, so the 16th element makes it 16 and
                    // is left out of the individual findings.
                    sinMaterial++;

                    // Solo reportar los primeros 15 elementos sin material
                    if (sinMaterial <= 15)
                    {
                        // Each individual finding carries the element's id, so it can be traced
                        // back to the element in the model.
                        hallazgos.Add(new HallazgoValidacion
                        {
                            Severidad = SeveridadValidacion.Advertencia,
                            TipoQA = TipoCheckQA.MaterialNoAsignado,
                            Mensaje = "Elemento sin material asignado",
                            NombreElemento = elemento.ToString(),
                            ElementoId = elemento.ElementoId,
                            Recomendacion = "Asignar un material estructural al elemento"
                        });
                    }
                }
            }

            // With 40 elements lacking a material, 15 are reported individually and the summary
            // reports 25 more.
            if (sinMaterial > 15)
            {
                // This summary is an Advertencia, while the naming check's summary over its cap is
                // only Info.
                hallazgos.Add(new HallazgoValidacion
                {
                    Severidad = SeveridadValidacion.Advertencia,
                    TipoQA = TipoCheckQA.MaterialNoAsignado,
                    Mensaje = $"Se encontraron {sinMaterial - 15} elementos adicionales sin material asignado"
                });
            }

            // The all-clear needs at least one element. An empty input gives no material findings.
            if (sinMaterial == 0 && elementos.Count > 0)
            {
                // Added only when no material warning was added above, since the counts are
                // mutually exclusive.
                hallazgos.Add(new HallazgoValidacion
                {
                    Severidad = SeveridadValidacion.Info,
                    TipoQA = TipoCheckQA.MaterialNoAsignado,
                    Mensaje = $"Todos los {elementos.Count} elementos tienen material asignado"
                });
            }

            // Returns the capped warnings plus at most one summary, or just the all-clear.
            return hallazgos;
        }
        /// @ai:fin_bloque

        /// <summary>
        /// Verifica si un nombre contiene caracteres prohibidos en nomenclatura BIM.
        /// </summary>
        private static bool ContieneCaracteresProhibidos(string nombre)
        {
            // The set is rebuilt on every call and covers file-path, wildcard and markup
            // characters. Letters, digits, spaces, hyphens, dots and accented characters pass.
            char[] caracteresProhibidos = { '#', '$', '%', '&', '{', '}', '\\', '<', '>', '*', '?', '/', '!' };
            // IndexOfAny returns -1 when none of the characters occur, so any match at any
            // position, including the first, counts as forbidden.
            return nombre.IndexOfAny(caracteresProhibidos) >= 0;
        }
    }
}

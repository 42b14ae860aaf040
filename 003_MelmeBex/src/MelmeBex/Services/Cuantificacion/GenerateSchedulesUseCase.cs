/*
 * Turns disciplines and their categories into Revit schedules, one per chosen category. Each
 * category is mapped to a schedule configuration, given header metadata from the settings, and
 * passed to the injected builder. Execute runs every category inside one TransactionGroup that is
 * assimilated at the end or rolled back if an exception escapes. ExecuteSingle builds one named
 * category without opening a group. Per-category failures come back as result items rather than
 * exceptions, so one bad category does not stop the batch, and whether the project binds CJ_Nivel
 * is looked up once and reused.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.BrickEdges;
using Autodesk.Revit.DB;
using MelmeBex.Helpers.Cuantificacion;
using MelmeBex.Models.Cuantificacion;
using Diagnostics2;

namespace MelmeBex.Services.Cuantificacion
{
    /// <summary>
    /// Generates schedules per discipline and category, grouped in a TransactionGroup for rollback atomicity.
    /// </summary>
    public class GenerateSchedulesUseCase
    {
        private readonly IScheduleBuilder _builder;
        private readonly ILogService _logger;
        private readonly Document _doc;
        /// <summary>
        /// Null means not yet checked; the first HayUbicacionCJ call sets it to true or false, and
        /// nothing shown resets it, so binding changes made later are not seen by this instance.
        /// </summary>
        private bool? _hayUbicacionCJ;

        public GenerateSchedulesUseCase(IScheduleBuilder builder, ILogService logger, Document doc)
        {
            _builder = builder ?? throw new ArgumentNullException(nameof(builder));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _doc = doc ?? throw new ArgumentNullException(nameof(doc));
        }

        /// <summary>
        /// Comprueba si CJ_Nivel está disponible en el proyecto (es de UBICACION).
        /// Resultado cacheado tras la primera llamada.
        /// </summary>
        private bool HayUbicacionCJ()
        {
            if (_hayUbicacionCJ.HasValue) return _hayUbicacionCJ.Value;

            bool found = false;
            try
            {
                // Walks every parameter binding and compares each definition name ordinally, so
                // the match is case-sensitive ("cj_nivel" would not count) and the scan stops at
                // the first hit.
                var iter = _doc.ParameterBindings.ForwardIterator();
                iter.Reset();
                while (iter.MoveNext())
                {
                    var d = iter.Key;
                    if (d != null && string.Equals(d.Name, "CJ_Nivel", StringComparison.Ordinal))
                    {
                        found = true;
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure during the scan is logged and treated as not found, and that false is
                // still cached below, so the scan is not retried.
                ErrorLogger.LogException("Cuantificacion", "GenerateSchedulesUseCase.HayUbicacionCJ", ex);
            }

            _hayUbicacionCJ = found;
            if (found) _logger?.Info("Cuantificacion: se usaran CJ_Nivel y CJ_Eje_Cercano de CJ_PARAMLOC.");
            return found;
        }

        /// <summary>
        /// Null arguments throw before the group starts; a null nivelFiltro is logged as all levels
        /// and passed on as an empty string.
        /// </summary>
        public ScheduleResultDto Execute(List<Disciplina> disciplinas, AppSettings settings, string? nivelFiltro = null)
        {
            if (disciplinas == null) throw new ArgumentNullException(nameof(disciplinas));
            if (settings == null) throw new ArgumentNullException(nameof(settings));

            var resultados = new List<TablaResultadoItem>();
            int creadas = 0;
            int conError = 0;

            _logger.Info(
                $"Generando tablas para {disciplinas.Count} disciplinas. " +
                $"Prefijo '{settings.Prefijo}', totales={settings.IncluirTotales}, resumen={settings.Resumen}, " +
                $"nivel='{nivelFiltro ?? "(todos)"}'");

            // Schedule work done by the builder runs while this group is open, so the batch can be
            // merged on success or undone on failure; the using declaration disposes the group
            // when the method exits.
            using var tg = new TransactionGroup(_doc, "EVVILIN — Generar tablas de metrado");
            tg.Start();

            try
            {
                foreach (var disciplina in disciplinas)
                {
                    // A category is built only if it is selected and has at least one element; a
                    // discipline with none is logged and skipped.
                    var categoriasSeleccionadas = disciplina.Categorias
                        .Where(c => c.CantidadElementos > 0 && c.Seleccionada)
                        .ToList();

                    if (categoriasSeleccionadas.Count == 0)
                    {
                        _logger.Debug($"Disciplina {disciplina.Nombre}: sin categorias seleccionadas.");
                        continue;
                    }

                    foreach (var cat in categoriasSeleccionadas)
                    {
                        var item = CrearTablaParaCategoria(cat, disciplina, settings, nivelFiltro);
                        resultados.Add(item);

                        // Example: three categories where one succeeds, one is rejected by Revit
                        // and one fails in the builder give creadas 1 and conError 1; skipped
                        // items count in neither total.
                        if (item.Exitoso) creadas++;
                        else if (!item.Omitida) conError++;
                        // Omitida: ni creada ni con error (Revit la rechaza; queda en Excel/CSV)
                    }
                }

                tg.Assimilate();
            }
            catch
            {
                // CrearTablaParaCategoria catches its own exceptions, so this is reached by
                // failures elsewhere in the loop or in Assimilate; the group is rolled back so no
                // partial schedules remain, and the exception is rethrown.
                if (tg.HasStarted())
                    tg.RollBack();
                throw;
            }

            _logger.Info($"Generacion finalizada. Creadas: {creadas}, con error: {conError}");

            return new ScheduleResultDto
            {
                TablasCreadas = creadas,
                TablasConError = conError,
                Resultados = resultados
            };
        }

        /// <summary>
        /// Looks up the category by display name or Revit name, case-insensitively, taking the
        /// first match; unlike Execute it ignores the selected flag and the element count, and
        /// opens no TransactionGroup.
        /// </summary>
        public ScheduleResultDto ExecuteSingle(Disciplina disciplina, string categoria, AppSettings settings, string? nivelFiltro = null)
        {
            if (disciplina == null) throw new ArgumentNullException(nameof(disciplina));
            if (string.IsNullOrWhiteSpace(categoria)) throw new ArgumentException("La categoria no puede estar vacia.", nameof(categoria));
            if (settings == null) throw new ArgumentNullException(nameof(settings));

            var cat = disciplina.Categorias.FirstOrDefault(c =>
                c.Nombre.Equals(categoria, StringComparison.OrdinalIgnoreCase) ||
                c.NombreRevit.Equals(categoria, StringComparison.OrdinalIgnoreCase));

            if (cat == null)
            {
                _logger.Warning($"Categoria '{categoria}' no encontrada en {disciplina.Nombre}.");
                // An unknown category is reported as one error, with the requested name used as
                // the table name.
                return new ScheduleResultDto
                {
                    TablasCreadas = 0,
                    TablasConError = 1,
                    Resultados = { new TablaResultadoItem { Exitoso = false, NombreTabla = categoria,
                        Mensaje = $"Categoria '{categoria}' no encontrada en {disciplina.Nombre}." } }
                };
            }

            var item = CrearTablaParaCategoria(cat, disciplina, settings, nivelFiltro);
            // Uses the same classification as Execute: a skipped category yields zero created and
            // zero errors.
            return new ScheduleResultDto
            {
                TablasCreadas = item.Exitoso ? 1 : 0,
                TablasConError = (!item.Exitoso && !item.Omitida) ? 1 : 0,
                Resultados = { item }
            };
        }

        /// <summary>
        /// Produces one of three outcomes: skipped (Omitida), created (Exitoso) or failed;
        /// exceptions inside the try become failed items instead of propagating.
        /// </summary>
        private TablaResultadoItem CrearTablaParaCategoria(
            CategoriaConfig cat,
            Disciplina disciplina, AppSettings settings, string? nivelFiltro)
        {
            try
            {
                // Categorias que Revit no admite como tabla de planificacion
                if (!ViewSchedule.IsValidCategoryForSchedule(ElementIdConverter.ToElementId(cat.BuiltInCategoryId)))
                {
                    // The category is checked before any mapping, so a category Revit rejects
                    // becomes a skipped item rather than an error.
                    return new TablaResultadoItem
                    {
                        Omitida = true,
                        NombreTabla = cat.Nombre,
                        CategoriaNombre = cat.Nombre,
                        Mensaje = "Revit no admite tablas de planificacion de esta categoria; sale en Excel y CSV."
                    };
                }

                // HayUbicacionCJ is evaluated here, so the first built category pays for the
                // binding scan and later ones reuse the cached answer.
                var scheduleConfig = ElementMapper.MapToScheduleConfig(
                    cat, disciplina.Tipo, settings.Prefijo, settings.IncluirTotales,
                    HayUbicacionCJ());

                // Metadatos de cabecera y filtros.
                scheduleConfig.Empresa = settings.EmpresaNombre ?? "EVVILIN";
                // Null settings become empty strings, so the configuration carries no null header
                // values; only the company name has a non-empty fallback.
                scheduleConfig.Cliente = settings.ClienteNombre ?? "";
                scheduleConfig.HojaNumero = settings.HojaNumero ?? "";
                scheduleConfig.CodigoProyecto = settings.CodigoProyecto ?? "";
                scheduleConfig.Partida = settings.Partida ?? "";
                scheduleConfig.Especialista = settings.Especialista ?? "";
                scheduleConfig.PlantillaVista = settings.PlantillaVista ?? "";
                scheduleConfig.NivelFiltro = nivelFiltro ?? string.Empty;
                scheduleConfig.Ubicacion = settings.Ubicacion ?? "";
                scheduleConfig.FaseProyecto = settings.FaseProyecto ?? "";
                scheduleConfig.RevisadoPor = settings.RevisadoPor ?? "";
                scheduleConfig.AprobadoPor = settings.AprobadoPor ?? "";
                scheduleConfig.Revision = settings.Revision ?? "";
                scheduleConfig.NormaMedicion = NormaMedicionHelper.ODefecto(settings.NormaMedicion);
                scheduleConfig.LogoPath = settings.LogoPath ?? "";

                if (settings.Resumen)
                {
                    scheduleConfig.Resumen = true;
                    // Must run after mapping, because the summary field list is derived from the
                    // mapped Campos and the category id and then replaces them.
                    scheduleConfig.Campos = ResumenCuantificacion.Campos(
                        scheduleConfig.Campos, scheduleConfig.BuiltInCategoryId);
                }

                _logger.Info($"Creando tabla: {scheduleConfig.NombreTabla} ({cat.CantidadElementos} elementos)");

                // The builder reports its outcome through IsSuccess, Value and Error instead of
                // throwing.
                var result = _builder.CrearTabla(scheduleConfig);

                if (result.IsSuccess)
                {
                    // On success Value is taken as non-null, and the table name comes from the
                    // builder rather than the configuration.
                    var info = result.Value!;
                    return new TablaResultadoItem
                    {
                        Exitoso = true,
                        NombreTabla = info.NombreTabla,
                        ScheduleId = info.ScheduleId,
                        CategoriaNombre = cat.Nombre,
                        CantidadCampos = info.CantidadCampos,
                        CantidadFilas = info.CantidadFilas,
                        Mensaje = "Tabla creada correctamente."
                    };
                }
                else
                {
                    // Builder failures are logged as warnings and keep the mapped table name; a
                    // null error message is stored as an empty string.
                    _logger.Warning($"Error al crear la tabla de {cat.Nombre}: {result.Error}");
                    return new TablaResultadoItem
                    {
                        Exitoso = false,
                        NombreTabla = scheduleConfig.NombreTabla,
                        CategoriaNombre = cat.Nombre,
                        Mensaje = result.Error ?? string.Empty
                    };
                }
            }
            catch (Exception ex)
            {
                _logger.Error($"Excepcion al crear la tabla de {cat.Nombre}", ex);
                // The table name is rebuilt from prefix and category name because the failure may
                // have happened before scheduleConfig existed; prefix "MT" and category "Muros"
                // give "MT-Muros".
                return new TablaResultadoItem
                {
                    Exitoso = false,
                    NombreTabla = $"{settings.Prefijo}-{cat.Nombre}",
                    CategoriaNombre = cat.Nombre,
                    Mensaje = ex.Message
                };
            }
        }
    }
}

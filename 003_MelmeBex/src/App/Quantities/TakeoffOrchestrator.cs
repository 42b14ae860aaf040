/*
 * Runs a full quantity takeoff in a fixed chapter order, asking each injected chapter service to
 * extract its elements and then summarize them, and stores every list and summary in one
 * MetradosCompletoDto. Before the chapters it resets the counters of the scope held by the
 * document service and records the project name and the ordered level names. After the chapters it
 * rates data quality per chapter, copies the scope counters, the elapsed time and the element
 * total, and logs a one-line digest. Progress is reported with a rising percentage and
 * cancellation is checked before each chapter, and every failure comes back as a failed Result2
 * instead of an exception.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Addin.BrickPlacement;
using App.Resources;
using MelmeBex.Models.Metrados;
using Excavation;

namespace App.Quantities
{
    /// <summary>
    /// Implementa IMetradosOrchestrator: coordina la extracción ordenada de todos los
    /// metrados, arma el paquete completo (metrados + resúmenes + calidad) y lo entrega.
    /// </summary>
    public class TakeoffOrchestrator : IMetradosOrchestrator
    {
        /// <summary>
        /// The document service supplies the project name, the levels and the scope counters; the
        /// chapter services are called only from ExtraerTodo.
        /// </summary>
        private readonly RevitDocumentService _revitService;
        private readonly IConcretoService _concretoService;
        private readonly IAceroService _aceroService;
        private readonly IEncofradoService _encofradoService;
        private readonly IAlbanileriaService _albanileriaService;
        private readonly IAcabadosService _acabadosService;
        private readonly ICarpinteriaService _carpinteriaService;
        private readonly IInstalacionesService _instalacionesService;

        public TakeoffOrchestrator(
            RevitDocumentService revitService,
            IConcretoService concretoService,
            IAceroService aceroService,
            IEncofradoService encofradoService,
            IAlbanileriaService albanileriaService,
            IAcabadosService acabadosService,
            ICarpinteriaService carpinteriaService,
            IInstalacionesService instalacionesService)
        {
            _revitService = revitService;
            _concretoService = concretoService;
            _aceroService = aceroService;
            _encofradoService = encofradoService;
            _albanileriaService = albanileriaService;
            _acabadosService = acabadosService;
            _carpinteriaService = carpinteriaService;
            _instalacionesService = instalacionesService;
        }

        /// <summary>
        /// Versión asíncrona de ExtraerTodo: cede el hilo actual y luego ejecuta la extracción completa.
        /// </summary>
        public async Task<Result2<MetradosCompletoDto>> ExtraerTodoAsync(
            FiltroMetradoDto filtro = null,
            IProgress<ProgressInfo> progress = null,
            CancellationToken cancellationToken = default)
        {
            // Cede el hilo antes de entrar a la extracción bloqueante.
            await Task.Yield();
            // Control returns to the caller before any extraction starts, and the rest runs as a
            // continuation. ExtraerTodo catches every exception, including cancellation, so the
            // returned task completes with a Result2 rather than faulting.
            return ExtraerTodo(filtro, progress, cancellationToken);
        }

        /// <summary>
        /// Extracción completa, instrumentada (Stopwatch).
        /// </summary>
        public Result2<MetradosCompletoDto> ExtraerTodo(
            FiltroMetradoDto filtro = null,
            IProgress<ProgressInfo> progress = null,
            CancellationToken cancellationToken = default)
        {
            // Timing covers every chapter and the quality pass; the watch is stopped before the
            // total is summed and the log line is written.
            var sw = Stopwatch.StartNew();
            try
            {
                var scope = _revitService.Scope;
                // The counters are cleared here so that the link, design option and demolition
                // counts copied into the result at the end reflect only this run.
                scope.ResetCounters();
                var dto = new MetradosCompletoDto
                {
                    NombreProyecto = _revitService.ObtenerNombreProyecto(),
                    NivelesEnOrden = _revitService.ObtenerNiveles().Select(n => n.Nombre).ToList()
                };

                // Percentages rise through 0, 15, 30, 45, 55, 70, 80, 88, 95 and 100, and the
                // second string is sent as the phase of each report.
                Report(progress, 0, StringTable.GetString9024(), StringTable.LookupString1777());
                // Cancellation is checked only at these chapter boundaries, so a chapter that has
                // started runs to its end; the quality pass after 95 has no check.
                cancellationToken.ThrowIfCancellationRequested();
                // Each list is materialized with ToList so it can be counted and enumerated again
                // by the summary, the quality pass and the total.
                dto.Concreto = _concretoService.ExtraerElementos(filtro).ToList();
                dto.ResumenConcreto = _concretoService.ObtenerResumen(dto.Concreto);

                Report(progress, 15, StringTable.GetString9025(), StringTable.LookupString1777());
                cancellationToken.ThrowIfCancellationRequested();
                dto.Acero = _aceroService.ExtraerElementos(filtro).ToList();
                // The steel summary takes the concrete summary as input, so concrete must be
                // extracted and summarized first; moving this block earlier would pass it an unset
                // summary.
                dto.ResumenAcero = _aceroService.ObtenerResumen(dto.Acero, dto.ResumenConcreto, filtro);

                Report(progress, 30, StringTable.GetString9026(), StringTable.LookupString1777());
                cancellationToken.ThrowIfCancellationRequested();
                dto.Encofrado = _encofradoService.ExtraerElementos(filtro).ToList();
                dto.ResumenEncofrado = _encofradoService.ObtenerResumen(dto.Encofrado, 1, filtro);

                Report(progress, 45, StringTable.GetString9027(), StringTable.GetString793());
                cancellationToken.ThrowIfCancellationRequested();
                dto.Albanileria = _albanileriaService.ExtraerElementos(filtro).ToList();
                dto.ResumenAlbanileria = _albanileriaService.ObtenerResumen(dto.Albanileria);

                Report(progress, 55, StringTable.GetString9028(), StringTable.GetString793());
                cancellationToken.ThrowIfCancellationRequested();
                // The three finish lists are extracted separately and then summarized together by
                // a single call.
                dto.Tarrajeo = _acabadosService.ExtraerTarrajeo(filtro).ToList();
                dto.Pintura = _acabadosService.ExtraerPintura(filtro).ToList();
                dto.Pisos = _acabadosService.ExtraerPisos(filtro).ToList();
                dto.ResumenAcabados = _acabadosService.Resumir(dto.Tarrajeo, dto.Pintura, dto.Pisos);

                Report(progress, 70, StringTable.GetString9029(), StringTable.GetString793());
                cancellationToken.ThrowIfCancellationRequested();
                dto.Puertas = _carpinteriaService.ExtraerPuertas(filtro).ToList();
                dto.Ventanas = _carpinteriaService.ExtraerVentanas(filtro).ToList();
                dto.Muebles = _carpinteriaService.ExtraerMuebles(filtro).ToList();
                dto.ResumenCarpinteria = _carpinteriaService.ObtenerResumen(dto.Puertas, dto.Ventanas, dto.Muebles);

                Report(progress, 80, StringTable.GetString9030(), StringTable.GetString2583());
                cancellationToken.ThrowIfCancellationRequested();
                // Sanitary and electrical items each get their own progress step but share one
                // summary, which is built only after both lists are extracted.
                dto.Sanitarios = _instalacionesService.ExtraerSanitarios(filtro).ToList();

                Report(progress, 88, StringTable.GetString9031(), StringTable.GetString2583());
                cancellationToken.ThrowIfCancellationRequested();
                dto.Electricos = _instalacionesService.ExtraerElectricos(filtro).ToList();
                dto.ResumenInstalaciones = _instalacionesService.ObtenerResumen(dto.Sanitarios, dto.Electricos);

                Report(progress, 95, StringTable.GetString9032(), StringTable.GetString9033());
                // Quality is computed from the lists already stored on the dto, so it must run
                // after every chapter has been filled.
                CalcularCalidadPorCapitulo(dto);

                dto.VinculosLeidos = scope.VinculosIncluidos;
                dto.DescartadosPorOpcion = scope.OpcionesDescartadas;
                dto.DescartadosPorDemolicion = scope.DemolidosDescartados;
                dto.FechaExtraccion = DateTime.Now;
                sw.Stop();
                dto.TiempoExtraccion = sw.Elapsed;
                // Counts the items in all twelve element lists; for example, 40 concrete, 120
                // steel and 30 formwork items with every other list empty give 190.
                dto.TotalElementos = dto.Concreto.Count + dto.Acero.Count + dto.Encofrado.Count +
                                     dto.Albanileria.Count + dto.Puertas.Count + dto.Ventanas.Count +
                                     dto.Muebles.Count + dto.Sanitarios.Count + dto.Electricos.Count +
                                     dto.Tarrajeo.Count + dto.Pintura.Count + dto.Pisos.Count;
                // CalidadGlobal is read after the per-chapter pass, and the log line reports its
                // PorcentajeReal, Supuestos and SinMedida alongside the total and the elapsed
                // milliseconds.
                var calidad = dto.CalidadGlobal;
                AppLogger.LogInfo(string.Format(StringTable.GetString9034(), dto.TotalElementos, sw.ElapsedMilliseconds)
                    + string.Format(StringTable.GetString9035(), calidad.PorcentajeReal)
                    + string.Format(StringTable.GetString9036(), calidad.Supuestos, calidad.SinMedida));

                Report(progress, 100, StringTable.GetString9037(), StringTable.GetString5031());
                return Result2<MetradosCompletoDto>.Success(dto);
            }
            catch (OperationCanceledException)
            {
                // Cancellation ends as a failed result with a fixed message, whether it comes from
                // the token checks or is thrown inside a chapter service; lists already gathered
                // are discarded.
                AppLogger.LogWarning(StringTable.GetString9038());
                return Result2<MetradosCompletoDto>.Failure(StringTable.GetString5013());
            }
            catch (Exception ex)
            {
                AppLogger.LogException(ex, StringTable.GetString9039());
                // Any other exception is logged and turned into a failed result whose message ends
                // with the exception text.
                return Result2<MetradosCompletoDto>.Failure(StringTable.GetString9040() + ex.Message);
            }
        }

        /// <summary>Calidad del dato consolidada por capítulo, a partir de FuenteCantidad por elemento.</summary>
        private static void CalcularCalidadPorCapitulo(MetradosCompletoDto dto)
        {
            // Each chapter is keyed by its own display label; finishes and carpentry are each
            // merged into one chapter from their three lists.
            Acumular(dto, StringTable.GetStringSlot2942(), dto.Concreto);
            Acumular(dto, StringTable.GetCachedString843(), dto.Acero);
            Acumular(dto, StringTable.CachedText3346(), dto.Encofrado);
            Acumular(dto, StringTable.GetStringSlot2937(), dto.Albanileria);
            // The Cast gives the three finish lists a common ElementoBase element type so they can
            // be concatenated into one sequence.
            Acumular(dto, StringTable.DecodedString259(), dto.Tarrajeo.Cast<ElementoBase>().Concat(dto.Pintura).Concat(dto.Pisos));
            Acumular(dto, StringTable.LazyText8279(), dto.Puertas.Concat(dto.Ventanas).Concat(dto.Muebles));
            Acumular(dto, StringTable.GetString9041(), dto.Sanitarios);
            Acumular(dto, StringTable.GetString9042(), dto.Electricos);
        }

        /// <summary>
        /// Builds one CalidadDatoDto for a chapter by feeding it every element's FuenteCantidad.
        /// The result is written into CalidadPorCapitulo only when its Total is above zero, so a
        /// chapter with nothing recorded gets no key, and an existing key with the same label is
        /// overwritten.
        /// </summary>
        private static void Acumular<T>(MetradosCompletoDto dto, string capitulo, IEnumerable<T> elementos)
            where T : ElementoBase
        {
            var calidad = new CalidadDatoDto();
            foreach (var e in elementos)
            {
                calidad.Registrar(e.FuenteCantidad);
                // An element whose source matches this particular label is also recorded as
                // lacking a measurement, in addition to the general Registrar count.
                if (e.FuenteCantidad == StringTable.GetString1402()) calidad.RegistrarSinMedida();
            }
            if (calidad.Total > 0) dto.CalidadPorCapitulo[capitulo] = calidad;
        }

        private static void Report(IProgress<ProgressInfo> progress, int porcentaje, string mensaje, string fase = null)
        {
            // A null progress sink is allowed and just skips reporting, so callers may omit it.
            if (progress == null) return;
            progress.Report(new ProgressInfo { Porcentaje = porcentaje, Mensaje = mensaje, Fase = fase });
        }
    }
}

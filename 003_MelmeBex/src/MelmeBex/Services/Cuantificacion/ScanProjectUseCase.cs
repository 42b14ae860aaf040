/*
 * Runs each discipline scanner the factory supplies, one after another, and sums their category
 * counts into one result together with the elapsed time. Execute drives the loop and owns the
 * stopwatch. EscanearDisciplina turns one scanner's categories into totals for that discipline. On
 * an ordinary failure it returns an empty discipline flagged with the error, so the remaining
 * disciplines still run. Cancellation is the only error that passes through a discipline and ends
 * the whole scan, and it reaches the caller as a failed Result rather than as an exception.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using MelmeBex.Helpers.Cuantificacion;
using MelmeBex.Models.Cuantificacion;

namespace MelmeBex.Services.Cuantificacion
{
    /// <summary>
    /// Caso de uso del escaneo completo del proyecto BIM.
    /// </summary>
    public class ScanProjectUseCase
    {
        private readonly ScannerFactory _factory;
        private readonly ILogService _logger;

        public ScanProjectUseCase(ScannerFactory factory, ILogService logger)
        {
            _factory = factory ?? throw new ArgumentNullException(nameof(factory));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// Ejecuta el escaneo completo de todas las disciplinas y retorna
        /// un Result con el ScanResultDto o el mensaje de error.
        /// </summary>
        public Result<ScanResultDto> Execute(
            IProgress<string> progress = null,
            CancellationToken cancellation = default)
        {
            // The stopwatch starts before the factory call, so DuracionMs includes creating the
            // scanners.
            var cronometro = Stopwatch.StartNew();
            var disciplinas = new List<DisciplinaScanDto>();

            try
            {
                var scanners = _factory.CreateAll();
                _logger.Info($"Escaneo completo — {scanners.Count} disciplinas");

                foreach (var scanner in scanners)
                {
                    // Checked before each discipline, so a cancel between scanners stops before
                    // the next one starts. Disciplines already scanned are dropped, because only a
                    // Failure is returned.
                    cancellation.ThrowIfCancellationRequested();
                    disciplinas.Add(EscanearDisciplina(scanner, progress, cancellation));
                }

                // Stopped before BuildResult, so the summing and the log line are not counted in
                // the duration.
                cronometro.Stop();
                var result = BuildResult(disciplinas, cronometro.ElapsedMilliseconds);

                _logger.Info($"{result.TotalElementos:N0} elementos · " +
                             $"{result.TotalCategorias} categorias · " +
                             $"{cronometro.ElapsedMilliseconds} ms");

                return Result<ScanResultDto>.Success(result);
            }
            catch (OperationCanceledException)
            {
                // Cancellation from this loop, or rethrown by EscanearDisciplina, becomes a
                // Failure here instead of propagating to the caller.
                cronometro.Stop();
                _logger.Info("Escaneo cancelado por el usuario.");
                return Result<ScanResultDto>.Failure("Escaneo cancelado.");
            }
            catch (Exception ex)
            {
                cronometro.Stop();
                _logger.Error("Error fatal durante el escaneo del proyecto.", ex);
                // Only errors outside a single discipline reach this point, such as a factory
                // failure, because EscanearDisciplina absorbs the rest. The caller receives just
                // the message.
                return Result<ScanResultDto>.Failure(ex.Message);
            }
        }

        private DisciplinaScanDto EscanearDisciplina(
            IElementScanner scanner,
            IProgress<string> progress,
            CancellationToken cancellation)
        {
            // The cancellation catch must come before the general one, or a cancel would be
            // swallowed as a discipline error.
            try
            {
                var categorias = scanner.Escanear(progress, cancellation);
                // Categories with 5, 0 and 3 elements give totalElementos 8 and conElementos 2.
                // conElementos feeds only the log line.
                int totalElementos = categorias.Sum(c => c.CantidadElementos);
                int totalTipos = categorias.Sum(c => c.CantidadTipos);
                int conElementos = categorias.Count(c => c.CantidadElementos > 0);

                // The alignment specifiers left-align the discipline in 16 characters and
                // right-align the count in 7, so the log lines form columns.
                _logger.Info($"· {scanner.Disciplina,-16} {totalElementos,7:N0} elem. en {conElementos} cat.");

                return new DisciplinaScanDto
                {
                    Tipo = scanner.Disciplina,
                    Nombre = NombreLegible(scanner.Disciplina),
                    TotalElementos = totalElementos,
                    TotalTipos = totalTipos,
                    Categorias = categorias,
                    TieneErrores = false
                };
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                // Any non-cancellation exception yields an empty discipline with TieneErrores set,
                // so one failing scanner does not stop the scan.
                _logger.Error($"Error en la disciplina {scanner.Disciplina}: {ex.Message}", ex);
                return DisciplinaVacia(scanner.Disciplina, ex.Message);
            }
        }

        /// <summary>
        /// Unlisted enum values fall back to their enum name.
        /// </summary>
        public static string NombreLegible(DisciplinaType tipo)
        {
            switch (tipo)
            {
                case DisciplinaType.Arquitectura: return "Arquitectura";
                case DisciplinaType.Estructura: return "Estructuras";
                case DisciplinaType.Mecanica: return "Inst. Mecanicas";
                case DisciplinaType.Sanitarias: return "Inst. Sanitarias";
                case DisciplinaType.Electricas: return "Inst. Electricas";
                case DisciplinaType.Comunicaciones: return "Comunicaciones";
                case DisciplinaType.ContraIncendio: return "Contra Incendio";
                case DisciplinaType.Paisajismo: return "Paisajismo y Sitio";
                default: return tipo.ToString();
            }
        }

        /// <summary>
        /// TieneErrores is true only for a non-empty message, so the default call produces a plain
        /// empty discipline.
        /// </summary>
        private static DisciplinaScanDto DisciplinaVacia(DisciplinaType tipo,
            string mensajeError = "") => new DisciplinaScanDto
            {
                Tipo = tipo,
                Nombre = NombreLegible(tipo),
                TotalElementos = 0,
                TotalTipos = 0,
                Categorias = new List<CategoriaConfig>(),
                TieneErrores = !string.IsNullOrEmpty(mensajeError),
                MensajeError = mensajeError
            };

        /// <summary>
        /// TotalCategorias counts only categories with elements, and a null Categorias counts as
        /// zero. For example, disciplines with 2 and 0 non-empty categories give 2.
        /// </summary>
        private static ScanResultDto BuildResult(
            List<DisciplinaScanDto> disciplinas, long elapsedMs) => new ScanResultDto
            {
                TotalElementos = disciplinas.Sum(d => d.TotalElementos),
                TotalCategorias = disciplinas.Sum(d => d.Categorias?.Count(c => c.CantidadElementos > 0) ?? 0),
                Disciplinas = disciplinas,
                DuracionMs = elapsedMs
            };
    }
}

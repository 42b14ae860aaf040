/*
 * Builds the E.060 factored combinations from the model's load cases, grouped by case type, and
 * runs a complete analysis from them. RunAllCombinations keeps only the cases that carry loads,
 * with the dead case always kept. It solves them all in one FrameFEMEngine call and stores each
 * result in ResultsByCase under its case Id. If no combinations exist, or a lateral case is
 * missing from them, it regenerates them with StandardE060. Each combination is then formed as a
 * factor-weighted sum of case results, and all of them are folded into one envelope that becomes
 * the model's active result. Drift checks, warnings and the status text are written back to the
 * model at the end.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using RalnoVan.Models.IngEstruc;
using RalnoVan.Services.IngEstruc.FEM;

namespace RalnoVan.Services.IngEstruc
{
    /// <summary>
    /// Combinaciones de carga: generador E.060 y ejecutor que resuelve cada
    /// caso base con el motor 3D, superpone cada combinación y calcula la
    /// envolvente. Nada a disco.
    /// </summary>
    public static class LoadCombinationService
    {
        /// <summary>
        /// Generador de la Norma E.060: 1.4CM+1.7CV; por cada caso de viento,
        /// 1.25(CM+CV) ± 1.25·caso y 0.9CM ± 1.25·caso; por cada caso sísmico,
        /// 1.25(CM+CV) ± caso y 0.9CM ± caso; y CM+CV de servicio.
        /// </summary>
        public static List<LoadCombination> StandardE060(StructuralModel model)
        {
            // If the model has no Dead case, the factor is keyed to an Id that no case uses (and
            // likewise when there is no Live case). When that Id has no solved result,
            // RunAllCombinations skips the term instead of failing.
            int idLibre = model.LoadCases.Count == 0 ? 1 : model.LoadCases.Max(c => c.Id) + 1;
            int idMuerta = model.LoadCases.FirstOrDefault(c => c.Type == LoadCaseType.Dead)?.Id ?? idLibre;
            int idViva = model.LoadCases.FirstOrDefault(c => c.Type == LoadCaseType.Live)?.Id ?? idLibre + 1;
            // Un caso es LATERAL por su tipo (Sísmico / Viento), no por su nombre.
            var sismos = model.LoadCases
                .Where(c => c.Type == LoadCaseType.Seismic)
                .OrderBy(c => c.Id).ToList();
            // Sorting by Id fixes the order of the generated combinations, and so their Ids and
            // names, from one run to the next.
            var vientos = model.LoadCases
                .Where(c => c.Type == LoadCaseType.Wind)
                .OrderBy(c => c.Id).ToList();

            var L = new List<LoadCombination>();
            // Ids run consecutively from 1 in the order the combinations are added. Example: two
            // seismic cases and one wind case give 1 + 4 + 8 + 1 = 14 combinations, with Ids 1 to
            // 14.
            int k = 1;
            L.Add(new LoadCombination
            {
                Id = k++,
                Name = "1.4CM + 1.7CV",
                Type = CombinationType.LRFD,
                Factors = { [idMuerta] = 1.4, [idViva] = 1.7 },
            });
            // Viento: factor ±1.25
            foreach (var vt in vientos)
                foreach (double s in new[] { 1.0, -1.0 })
                {
                    // The sign only labels the name, using the Unicode minus rather than a hyphen.
                    // The factor itself is multiplied by s, so the negative pass gives the wind
                    // case −1.25.
                    string sg = s > 0 ? "+" : "−";
                    L.Add(new LoadCombination
                    {
                        Id = k++,
                        Name = "1.25(CM+CV) " + sg + " 1.25" + vt.Symbol,
                        Type = CombinationType.LRFD,
                        Factors = { [idMuerta] = 1.25, [idViva] = 1.25, [vt.Id] = 1.25 * s },
                    });
                    // The 0.9CM variants have no live-load factor at all, so the live case takes
                    // no part in them.
                    L.Add(new LoadCombination
                    {
                        Id = k++,
                        Name = "0.9CM " + sg + " 1.25" + vt.Symbol,
                        Type = CombinationType.LRFD,
                        Factors = { [idMuerta] = 0.9, [vt.Id] = 1.25 * s },
                    });
                }
            // Sismo: factor directo ±1
            foreach (var sx in sismos)
                foreach (double s in new[] { 1.0, -1.0 })
                {
                    string sg = s > 0 ? "+" : "−";
                    // Seismic combinations use the case at ±1.0 directly, unlike the ±1.25 used
                    // for wind.
                    L.Add(new LoadCombination
                    {
                        Id = k++,
                        Name = "1.25(CM+CV) " + sg + " " + sx.Symbol,
                        Type = CombinationType.LRFD,
                        Factors = { [idMuerta] = 1.25, [idViva] = 1.25, [sx.Id] = s },
                    });
                    L.Add(new LoadCombination
                    {
                        Id = k++,
                        Name = "0.9CM " + sg + " " + sx.Symbol,
                        Type = CombinationType.LRFD,
                        Factors = { [idMuerta] = 0.9, [sx.Id] = s },
                    });
                }
            // The last combination takes k without incrementing it. It is the only ASD (service)
            // combination, yet RunAllCombinations still superposes it and includes it in the
            // envelope.
            L.Add(new LoadCombination
            {
                Id = k,
                Name = "CM + CV (servicio)",
                Type = CombinationType.ASD,
                Factors = { [idMuerta] = 1.0, [idViva] = 1.0 },
            });
            return L;
        }

        /// <summary>
        /// Verdadero si el modelo define alguna carga lateral (caso sísmico o de
        /// viento) que ninguna de las combinaciones vigentes llega a activar.
        /// </summary>
        static bool FaltanLaterales(StructuralModel model)
        {
            // Keys are compared, not factor values, so every case named in any combination's
            // Factors counts as used.
            var lateralesDefinidos = model.LoadCases
                .Where(c => c.Type == LoadCaseType.Seismic || c.Type == LoadCaseType.Wind)
                .Select(c => c.Id).ToHashSet();
            // With no seismic or wind case defined, the existing combinations are always kept,
            // even gravity-only ones.
            if (lateralesDefinidos.Count == 0) return false;
            var lateralesUsados = model.Combinations
                .SelectMany(c => c.Factors.Keys).ToHashSet();
            return lateralesDefinidos.Any(idCaso => !lateralesUsados.Contains(idCaso));
        }

        /// <summary>
        /// Resultado de <see cref="RunAllCombinations"/>. Las decisiones y omisiones
        /// tomadas durante el cálculo vuelven aquí para que el llamador las informe.
        /// </summary>
        public sealed class CombinationRunSummary
        {
            /// <summary>Casos base resueltos realmente (los omitidos no cuentan).</summary>
            public int BaseCasesRun { get; set; }
            /// <summary>Combinaciones resultantes en <c>ResultsByCombination</c>.</summary>
            public int CombinationsRun { get; set; }
            /// <summary>Decisiones y omisiones dignas de aviso, en orden.</summary>
            public List<string> Warnings { get; } = new List<string>();
            /// <summary>Frase corta del cálculo, para la barra de estado.</summary>
            public string Message { get; set; } = "";
            /// <summary>Tiempo total de análisis y superposición.</summary>
            public TimeSpan Elapsed { get; set; }
        }

        /// <summary>
        /// Ejecuta TODAS las combinaciones del modelo: 1 resolución 3D por
        /// CASO BASE (no por combinación — cada caso se carga una sola vez),
        /// superposición de cada combinación con sus factores y envolvente
        /// por elemento y nudo. Deja el modelo analizado con envolvente
        /// activa; nada toca disco.
        /// </summary>
        public static CombinationRunSummary RunAllCombinations(
            StructuralModel model, IProgress<string> progress = null, CancellationToken ct = default)
        {
            // Tiempo total de análisis + superposición.
            var swTotal = Stopwatch.StartNew();
            var summary = new CombinationRunSummary();

            // A case counts only if a point or distributed load references its Id. The Dead case
            // is kept regardless, so when one exists there is always something to solve.
            var cases = model.LoadCases.Where(lc => CaseHasLoads(model, lc)).ToList();
            // This throws only when the model has no Dead case and no load references any case.
            if (cases.Count == 0)
                throw new InvalidOperationException("Ningún caso de carga tiene cargas definidas.");

            var engine = new FrameFEMEngine();
            // All kept cases go to the engine in one call, and combinations are formed afterwards
            // by superposition rather than by separate solves.
            var perCase = engine.AnalyzeCases(model, cases, progress, ct);
            // Los avisos del motor se recogen para informarlos junto al resultado.
            summary.Warnings.AddRange(engine.Avisos);

            // Método de solución empleado por el motor.
            model.MetodoSolucion = engine.MetodoSolucion;

            // Clearing first keeps an earlier run's results, for cases that no longer carry loads,
            // out of the superposition.
            model.ResultsByCase.Clear();
            foreach (var kv in perCase) model.ResultsByCase[kv.Key] = kv.Value;   // solo con cargas
            summary.BaseCasesRun = perCase.Count;

            // Si no hay combinaciones, o algún caso lateral definido en el modelo
            // (Sísmico / Viento) no aparece en ninguna combinación vigente, las
            // combinaciones se regeneran al estándar E.060.
            if (model.Combinations.Count == 0 || FaltanLaterales(model))
            {
                // Regeneration happens after solving, so generated combinations may name cases
                // with no result; the superposition below skips those terms.
                int descartadas = model.Combinations.Count;
                model.Combinations.Clear();
                model.Combinations.AddRange(StandardE060(model));
                // Solo avisa cuando había algo que descartar — si el archivo no traía
                // ninguna combinación, generarlas de serie es el comportamiento normal.
                if (descartadas > 0)
                    summary.Warnings.Add(
                        "Las combinaciones no cubrían todos los casos laterales; "
                        + $"se regeneraron las {model.Combinations.Count} de la E.060.");
            }

            // Cancellation is checked only here. Once superposition starts, it and the envelope
            // run to the end.
            ct.ThrowIfCancellationRequested();
            progress?.Report("Superponiendo combinaciones...");
            model.ResultsByCombination.Clear();
            foreach (var combo in model.Combinations)
            {
                var comboRes = new CaseResults { Name = combo.Name };
                bool any = false;
                foreach (var f in combo.Factors)
                {
                    // A factor whose case has no result is dropped silently, and the combination
                    // becomes the sum of the remaining terms. Example: with Sx unloaded,
                    // "1.25(CM+CV) + Sx" is computed as 1.25·CM + 1.25·CV.
                    if (!model.ResultsByCase.TryGetValue(f.Key, out var cr)) continue;
                    comboRes.AddScaled(cr, f.Value);
                    any = true;
                }
                // Only a combination with no solved term at all is omitted and reported.
                if (!any)
                {
                    summary.Warnings.Add($"Combinación «{combo.Name}»: ningún caso base con cargas — omitida.");
                    continue;
                }
                // Results are keyed by combination Id, so a later combination with the same Id
                // replaces an earlier one.
                model.ResultsByCombination[combo.Id] = comboRes;
            }
            summary.CombinationsRun = model.ResultsByCombination.Count;

            progress?.Report("Calculando envolventes...");
            var envelope = new CaseResults { Name = "Envolvente" };
            // The envelope is built from combination results only; base cases enter it only
            // through the combinations that use them.
            foreach (var comboRes in model.ResultsByCombination.Values)
                envelope.EnvelopeWith(comboRes);
            model.Envelope = envelope;

            // The envelope is applied and IsAnalyzed is set before the drift check, which receives
            // the model as left by these two lines.
            envelope.ApplyToModel(model);   // resultados activos = envolvente
            model.IsAnalyzed = true;
            // Verificación de derivas E.030 sobre el modelo analizado.
            model.Derivas = VerificacionDerivas.DesdeModelo(model);
            // Cada dirección que no cumple la E.030 se recoge como aviso.
            foreach (var d in model.Derivas.Where(d => !d.Cumple && d.Critico != null))
                summary.Warnings.Add(
                    $"Deriva E.030 en {d.Direccion}: el piso {d.Critico.Piso} ({d.Critico.Elemento}) llega a "
                    + $"{d.Critico.Deriva:F4}, por encima del límite {d.Limite:F3}. Rigidice antes de emitir el proyecto.");
            // The model's warning list is replaced, not appended to. It holds engine,
            // regeneration, omission and drift warnings, in that order.
            model.AvisosAnalisis.Clear();
            model.AvisosAnalisis.AddRange(summary.Warnings);

            swTotal.Stop();
            // Status and Message get the same text, for example "3 caso(s) + 14 combinación(es) en
            // 820 ms — envolvente activa".
            model.Status = summary.Message =
                $"{summary.BaseCasesRun} caso(s) + {summary.CombinationsRun} combinación(es) "
                + $"en {swTotal.ElapsedMilliseconds} ms — envolvente activa";
            summary.Elapsed = swTotal.Elapsed;
            return summary;
        }

        /// <summary>
        /// Dead is always solved, even with no loads attached. Any other case needs at least one
        /// point or distributed load carrying its Id.
        /// </summary>
        static bool CaseHasLoads(StructuralModel model, LoadCase lc)
            // El caso de carga muerta se resuelve aun sin cargas aplicadas.
            => lc.Type == LoadCaseType.Dead ||
               model.PointLoads.Any(p => p.CaseId == lc.Id) ||
               model.DistLoads.Any(d => d.CaseId == lc.Id);
    }
}

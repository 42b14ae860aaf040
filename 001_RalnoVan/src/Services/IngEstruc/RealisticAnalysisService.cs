/*
 * Runs a full gravity, seismic and wind analysis, in a fixed order, on one model. Dead load from
 * slabs and walls, live load per floor, E.030 static seismic and E.020 wind are each applied by
 * their own service, the lateral ones only when they produce a non-zero force.
 * LoadCombinationService.RunAllCombinations then solves the cases and builds the envelope. Notes
 * and warnings from every stage are gathered in a RealisticSummary, and only that last step marks
 * the model as analyzed.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using RalnoVan.Models.IngEstruc;
using RalnoVan.Services.IngEstruc.FEM;

namespace RalnoVan.Services.IngEstruc
{
    /// <summary>
    /// Análisis realista en una sola pasada: peso de losas y muros + carga
    /// viva + sismo estático E.030 + viento E.020 — cada uno como CASO BASE
    /// propio —, y envolventes sobre las combinaciones E.060.
    /// Nada se escala a mano; nada toca disco. Orquesta servicios que ya
    /// existen (CargaMuertaService, LiveLoadService, SeismicService,
    /// WindService, LoadCombinationService).
    /// </summary>
    public static class RealisticAnalysisService
    {
        /// <param name="windParams">Parámetros del viento E.020; <c>null</c> = predeterminados.</param>
        public static RealisticSummary Run(
            StructuralModel model, SeismicParams seismicParams,
            IReadOnlyList<LiveLoadStory> liveTable = null,
            IProgress<string> progress = null, WindParams windParams = null,
            CancellationToken ct = default)
        {
            if (model == null) throw new ArgumentNullException(nameof(model));
            // A model with fewer than two nodes or no element is rejected before any load is
            // written.
            if (model.NodeCount < 2 || model.ElementCount < 1)
                throw new InvalidOperationException("El modelo necesita al menos 2 nodos y 1 elemento.");

            var summary = new RealisticSummary();
            // Cleared first so that an exception or cancellation in any stage leaves the model
            // marked as not analyzed; RunAllCombinations sets it back to true at its end.
            model.IsAnalyzed = false;   // hasta que termine la cadena completa

            // (a) Peso de losas y muros repartido sobre las vigas.
            progress?.Report("Repartiendo el peso de losas y muros...");
            var reparto = CargaMuertaService.ApplyToModel(model);
            // Dividing kN by 9.80665 converts the weights to tonnes-force for the note.
            if (reparto.VigasCargadas > 0)
                summary.Notes.Add($"Peso propio de losas ({reparto.PesoLosasKN / 9.80665:N0} t) y muros "
                                  + $"({reparto.PesoMurosKN / 9.80665:N0} t) repartido sobre {reparto.VigasCargadas} viga(s).");
            if (reparto.AreasSinPiso > 0)
                summary.Avisos.Add($"{reparto.AreasSinPiso} losa(s)/muro(s) ({reparto.PesoSinPisoKN / 9.80665:N0} t) sin piso al que asignarse: "
                                   + "su peso no entra en el análisis.");

            // Cancellation is checked only between stages, and loads already applied stay on the
            // model.
            ct.ThrowIfCancellationRequested();

            // (b) Carga viva E.020 por piso
            progress?.Report("Aplicando carga viva por piso (E.020)...");
            // A supplied table is used only when it has rows; a null or empty one falls back to a
            // table built from the model.
            var story = liveTable != null && liveTable.Count > 0 ? liveTable : LiveLoadService.BuildStoryTable(model);
            summary.LiveBeamsLoaded = LiveLoadService.ApplyToModel(model, story);
            summary.Notes.Add(summary.LiveBeamsLoaded > 0
                ? $"Carga viva aplicada sobre {summary.LiveBeamsLoaded} viga(s)."
                : "Carga viva no aplicada (sin pisos/áreas tributarias detectadas).");

            // (c) Sismo estático E.030
            progress?.Report("Calculando sismo estático equivalente E.030...");
            var seismic = SeismicService.ComputeStaticSeismic(model, seismicParams);
            // Seismic loads are applied, and the Seismic property is set, only for a positive base
            // shear; otherwise the property stays null.
            if (seismic.V > 0)
            {
                SeismicService.ApplyToModel(model, seismic);
                summary.Seismic = seismic;
                summary.Notes.Add(
                    $"Sismo aplicado: V = {seismic.V:F1} kN · T = {seismic.T:F2} s · "
                    + $"{seismic.Stories.Count} piso(s) en Sx y Sy.");
            }
            else
            {
                summary.Notes.Add(
                    "Sismo no aplicado (no se detectaron pisos sobre la base o V = 0). "
                    + "Se analiza solo gravedad.");
            }
            // Seismic warnings are kept even when no seismic load was applied.
            summary.Avisos.AddRange(seismic.Warnings);

            ct.ThrowIfCancellationRequested();

            // (d) Viento estático NTE E.020
            progress?.Report("Calculando viento E.020...");
            var wind = WindService.ComputeStaticWind(model, windParams ?? new WindParams());
            // Wind is applied if either direction has a positive total shear; for example, Vx = 0
            // with Vy = 12 kN still applies it.
            if (wind.VxTotalkN > 0 || wind.VyTotalkN > 0)
            {
                WindService.ApplyToModel(model, wind);
                summary.Wind = wind;
                summary.Notes.Add(
                    $"Viento aplicado: Vx = {wind.VxTotalkN:F1} kN · "
                    + $"Vy = {wind.VyTotalkN:F1} kN (E.020, V = {wind.V10:F0} km/h).");
            }
            else
            {
                summary.Notes.Add(
                    "Viento no aplicado (no se detectaron pisos o el ancho expuesto es nulo).");
            }
            summary.Avisos.AddRange(wind.Warnings);

            ct.ThrowIfCancellationRequested();

            // (e) FEM 3D por caso + superposición + envolventes E.060
            progress?.Report("Resolviendo casos y combinaciones E.060...");
            // This throws InvalidOperationException when no case has loads. Its warnings are
            // appended after the seismic and wind ones.
            summary.Combos = LoadCombinationService.RunAllCombinations(model, progress, ct);
            summary.Avisos.AddRange(summary.Combos.Warnings);

            // The wind part of the text and the gravity-only tag look at both Vx and Vy. Example: V =
            // 850.4 with Vx = Vy = 0 gives "… · V_sismo = 850 kN · envolvente activa".
            summary.Message =
                $"Análisis realista: {summary.Combos.BaseCasesRun} caso(s) + "
                + $"{summary.Combos.CombinationsRun} combinación(es)"
                + (seismic.V > 0 ? $" · V_sismo = {seismic.V:F0} kN" : "")
                + ((wind.VxTotalkN > 0 || wind.VyTotalkN > 0) ? $" · V_viento = {Math.Max(wind.VxTotalkN, wind.VyTotalkN):F0} kN" : "")
                + ((seismic.V <= 0 && wind.VxTotalkN <= 0 && wind.VyTotalkN <= 0) ? " · solo gravedad" : "")
                + " · envolvente activa";
            return summary;
        }

        /// <summary>Resultado consolidado de la cadena de análisis realista.</summary>
        public sealed class RealisticSummary
        {
            /// <summary>Sismo E.030 calculado (null si no se aplicó).</summary>
            public SeismicResult Seismic { get; set; }
            /// <summary>Viento E.020 calculado (null si no se aplicó).</summary>
            public WindResult Wind { get; set; }
            /// <summary>Resumen del runner de combinaciones (casos + envolvente).</summary>
            public LoadCombinationService.CombinationRunSummary Combos { get; set; }
            /// <summary>Vigas cargadas por la carga viva por piso.</summary>
            public int LiveBeamsLoaded { get; set; }
            /// <summary>Notas de lo aplicado, una línea cada una.</summary>
            public List<string> Notes { get; } = new List<string>();
            /// <summary>Decisiones y omisiones; el llamador decide dónde mostrarlas.</summary>
            public List<string> Avisos { get; } = new List<string>();
            /// <summary>Frase corta, para la barra de estado.</summary>
            public string Message { get; set; } = "";
        }
    }
}

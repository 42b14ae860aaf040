/*
 * Pulls results from an ETABS connection while holding its lock and with SI units active, and
 * keeps the latest set and summary. ImportResults clears the per-case cache and gathers case and
 * combination names. It reads storey forces and drifts for up to 200 cases when the product has
 * storeys, base reactions for every case and combination, and member forces for the first case
 * only. FuerzasDeCaso loads other cases on demand through the same Cargar routine, appends them
 * and recomputes the summary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelmeBex.Helpers.RevitETABS;
using MelmeBex.Models.RevitETABS;

namespace MelmeBex.Services.RevitETABS
{
    /// <summary>
    /// Carga los resultados del análisis de ETABS y los lleva a los IDs de Revit.
    ///
    /// Fuerzas de piso y derivas por caso (solo si el modelo tiene pisos), reacciones en la base por caso y
    /// por combinación; las fuerzas de barra se traen de a un caso.
    /// </summary>
    public sealed class AnalysisResultsService
    {
        private readonly IETABSConnection      _etabs;
        private readonly ElementMappingService _mappingService;

        /// <summary>
        /// Member-force rows keyed by case name, ignoring case. Only Cargar fills it, and each
        /// import empties it, so a cached case is never appended twice to CurrentResults.
        /// </summary>
        private readonly Dictionary<string, List<MemberForceResult>> _porCaso
            = new Dictionary<string, List<MemberForceResult>>(StringComparer.OrdinalIgnoreCase);

        public AnalysisResultsService(IETABSConnection etabs, ElementMappingService mappingService)
        {
            _etabs          = etabs;
            _mappingService = mappingService;
        }

        public AnalysisResultSet CurrentResults { get; private set; }
        public AnalysisSummary   CurrentSummary { get; private set; }

        public AnalysisResultSet ImportResults(Action<double> progress = null)
        {
            lock (_etabs.Cerrojo)
            using (_etabs.UnidadesSI())
            {
                // Returns null and leaves the previous results and summary in place when there is
                // no connection or no results.
                if (!_etabs.IsConnected || !_etabs.HasResults) return null;

                _porCaso.Clear();
                var set = new AnalysisResultSet { ETABSModelPath = _etabs.ModelPath };

                var casos   = _etabs.GetLoadCaseNames();
                var combos  = _etabs.GetLoadCombinationNames();
                set.LoadCases.AddRange(casos.Select(n => new LoadCaseInfo { Name = n }));
                set.LoadCases.AddRange(combos.Select(n => new LoadCaseInfo { Name = n, IsCombination = true }));

                // Progress moves in fixed steps: 0.1 after names, 0.5 after storeys, 0.8 after
                // reactions, and 1 at the end.
                progress?.Invoke(0.1);

                // Solo si el modelo tiene pisos.
                if (_etabs.Producto.TienePisos)
                    foreach (var c in casos.Take(200)) // acotado: un modelo puede tener cientos de casos
                    {
                        set.StoryForces.AddRange(_etabs.GetStoryForces(c));
                        set.StoryDrifts.AddRange(_etabs.GetStoryDrifts(c));
                    }
                progress?.Invoke(0.5);

                foreach (var c in casos.Concat(combos)) set.BaseReactions.AddRange(_etabs.GetBaseReactions(c));
                progress?.Invoke(0.8);

                // Las fuerzas de barra se cargan caso por caso y a demanda (ver FuerzasDeCaso); aquí solo el
                // primer caso.
                var primero = casos.FirstOrDefault();
                // Cargar caches this case, so a later FuerzasDeCaso call for it returns these rows
                // without adding them again.
                if (!string.IsNullOrEmpty(primero)) set.MemberForces.AddRange(Cargar(primero));
                progress?.Invoke(1);

                // El resumen se calcula una sola vez, aquí; el llamador lo lee de CurrentSummary.
                CurrentResults = set;
                CurrentSummary = CsiResultados.Resumen(set);
                RevitETABSLogger.Info($"Resultados: {set.StoryForces.Count} fuerzas de piso, {set.StoryDrifts.Count} derivas, {set.BaseReactions.Count} reacciones, {set.MemberForces.Count} fuerzas de barra");
                return set;
            }
        }

        /// <summary>
        /// Fuerzas de barra de UN caso, ya en los IDs de Revit.
        ///
        /// Un caso nuevo se suma a los resultados actuales y renueva el resumen. El cache vive con el
        /// servicio y se renueva al reimportar.
        /// </summary>
        public IReadOnlyList<MemberForceResult> FuerzasDeCaso(string caso)
        {
            // A cached case returns at once, before the lock is taken, and leaves CurrentResults
            // and the summary unchanged.
            if (_porCaso.TryGetValue(caso, out var ya)) return ya;

            lock (_etabs.Cerrojo)
            using (_etabs.UnidadesSI())
            {
                var filas = Cargar(caso);
                // Before any import there is no result set, so the rows are only cached and
                // returned.
                if (CurrentResults != null)
                {
                    CurrentResults.MemberForces.AddRange(filas);
                    CurrentSummary = CsiResultados.Resumen(CurrentResults);
                }
                return filas;
            }
        }

        /// <remarks>Debe llamarse ya con el candado tomado y las unidades fijadas.</remarks>
        private List<MemberForceResult> Cargar(string caso)
        {
            var filas = new List<MemberForceResult>();
            // Only mapped members flagged as bars are read, and each row gets the Revit element id
            // of its mapping.
            foreach (var m in _mappingService.AllMappings.Where(m => m.EsBarra && m.Status == MappingStatus.Mapped))
            {
                // Stops taking new members once 10000 rows are collected. The member that crosses
                // the limit still adds all its rows, so 9990 rows plus a member with 30 rows ends
                // at 10020.
                if (filas.Count >= 10000) break;
                foreach (var f in _etabs.GetMemberForces(m.ETABSLabel, caso))
                {
                    f.RevitElementId = m.RevitElementId;
                    filas.Add(f);
                }
            }
            // Overwrites any entry for the case, so the cache always holds the list just returned.
            _porCaso[caso] = filas;
            return filas;
        }
    }
}

/*
 * Reads and replaces the floor levels of a model in a live analysis-program session, and reads
 * per-floor forces. All of this goes through late-bound dynamic calls on _sapModel, whose arrays
 * come back through ref parameters. Each public method first calls EnsureConnected and skips the
 * work when _producto.TienePisos is false. Failures are logged through RevitETABSLogger and turned
 * into an empty array or false. HasResults differs: it checks _sapModel for null itself and
 * swallows errors without logging.
 */
using System;
using System.Linq;
using MelmeBex.Helpers.RevitETABS;
using MelmeBex.Models.RevitETABS;

namespace MelmeBex.Services.RevitETABS
{
    /// <summary>
    /// Encapsula la conexión COM a ETABS y las operaciones sobre SapModel.
    /// </summary>
    public sealed partial class ETABSConnectionService : IETABSConnection, IDisposable
    {
        // ── Stories ───────────────────────────────────────────────────────────

        /// <summary>Lee los pisos actuales del modelo ETABS.</summary>
        public (string nombre, double cota)[] GetStories()
        {
            EnsureConnected();
            // When the product has no floors, an empty array is returned without touching the
            // model.
            if (!_producto.TienePisos) return Array.Empty<(string, double)>();

            try
            {
                // Every output starts with a value so it can be passed by ref; the COM call
                // replaces the arrays with its own.
                double baseElevation  = 0;
                int    nStories       = 0;
                string[] storyNames   = Array.Empty<string>();
                double[] elevations   = Array.Empty<double>();
                double[] heights_m    = Array.Empty<double>();
                bool[]  isMasterFlags = Array.Empty<bool>();
                string[] similarTo    = Array.Empty<string>();
                bool[]  spliceAbove   = Array.Empty<bool>();
                double[] spliceHt     = Array.Empty<double>();
                int[]   colors        = Array.Empty<int>();

                // Only names and elevations are kept; the heights, master, similarity, splice and
                // color outputs are read and then dropped.
                int ret = ((dynamic)_sapModel).Story.GetStories_2(
                    ref baseElevation, ref nStories,
                    ref storyNames, ref elevations, ref heights_m,
                    ref isMasterFlags, ref similarTo, ref spliceAbove,
                    ref spliceHt, ref colors);

                if (ret != 0 || storyNames == null)
                    return Array.Empty<(string, double)>();

                // The result is sized by nStories, not by the array lengths, and names and
                // elevations are read in parallel; nStories 3 gives three (name, elevation) pairs.
                var result = new (string nombre, double cota)[nStories];
                for (int i = 0; i < nStories; i++)
                    result[i] = (storyNames[i], elevations[i]);
                return result;
            }
            catch (Exception ex)
            {
                RevitETABSLogger.Error($"GetStories error: {ex.Message}");
                return Array.Empty<(string, double)>();
            }
        }

        /// <summary>
        /// Reemplaza los pisos del modelo con la lista dada.
        /// </summary>
        public bool SetStories(string[] names, double[] elevationsM)
        {
            EnsureConnected();
            // Returns true without changing anything when the product has no floors, so callers
            // see success.
            if (!_producto.TienePisos) return true;

            // The names and heights sent to the model are the ones CsiPisos.Desde builds, not the
            // raw arguments; if it yields no names there is nothing to write and the call fails.
            var pisos = CsiPisos.Desde(names, elevationsM);
            if (pisos.Nombres.Length == 0) return false;

            try
            {
                string[] normalized = pisos.Nombres;
                double[] heights    = pisos.Alturas;
                int n = normalized.Length;

                // Every story is sent as non-master, similar to "None", not similar, with zero
                // splice height and color 0.
                var isMaster = new bool[n];
                var similar  = Enumerable.Repeat("None", n).ToArray();
                var isSimil  = new bool[n];
                var spliceHt = new double[n];
                var colors   = new int[n];

                int ret = ((dynamic)_sapModel).Story.SetStories_2(
                    pisos.Base, n,
                    ref normalized, ref heights,
                    ref isMaster, ref similar, ref isSimil,
                    ref spliceHt, ref colors);

                // Only a zero return code counts as success; any other code gives false without
                // logging.
                return ret == 0;
            }
            catch (Exception ex)
            {
                RevitETABSLogger.Error($"SetStories error: {ex.Message}");
                return false;
            }
        }

        // ── Results ───────────────────────────────────────────────────────────

        /// <summary>Indica si el modelo ETABS tiene resultados de análisis disponibles.</summary>
        public bool HasResults
        {
            get
            {
                try
                {
                    // There is no EnsureConnected here, so reading the property does not throw and
                    // gives false when no model is held.
                    if (_sapModel == null) return false;
                    int noAnalysis = 0;
                    string[] cases = Array.Empty<string>();
                    int[] status   = Array.Empty<int>();
                    int ret = ((dynamic)_sapModel).Analyze.GetCaseStatus(ref noAnalysis, ref cases, ref status);
                    // This is true as soon as any one case has this status, even if the other
                    // cases have a different status.
                    return ret == 0 && status != null && status.Any(s => s == 4); // 4 = Finished
                }
                catch { return false; }
            }
        }

        /// <summary>
        /// Fuerzas de piso por caso de carga (Vx, Vy, Mx, My, Mz, P).
        /// </summary>
        public StoryForceResult[] GetStoryForces(string loadCase)
        {
            EnsureConnected();
            if (!_producto.TienePisos) return Array.Empty<StoryForceResult>();

            try
            {
                // Runs before StoryForces so that what it prepares for loadCase is in place when
                // the forces are read.
                SetupResults(loadCase);

                int    noResults = 0;
                string[] storyNames = Array.Empty<string>();
                string[] caseNames  = Array.Empty<string>();
                string[] stepTypes  = Array.Empty<string>();
                double[] vx = Array.Empty<double>(), vy = Array.Empty<double>();
                double[] mx = Array.Empty<double>(), my = Array.Empty<double>();
                double[] mz = Array.Empty<double>(), p  = Array.Empty<double>();
                double[] stepNums   = Array.Empty<double>();
                string[] locations  = Array.Empty<string>();

                // Arguments are positional: the location output comes before p, p comes before
                // vx and vy, and the torsion output between vy and mx goes into mz.
                int ret = ((dynamic)_sapModel).Results.StoryForces(
                    ref noResults, ref storyNames, ref caseNames, ref stepTypes,
                    ref stepNums, ref locations, ref p, ref vx, ref vy, ref mz,
                    ref mx, ref my);

                if (ret != 0) return Array.Empty<StoryForceResult>();

                // There is one entry per returned row; step type and step number are not copied,
                // so rows that differ only by step look alike in the result.
                var result = new StoryForceResult[noResults];
                for (int i = 0; i < noResults; i++)
                {
                    result[i] = new StoryForceResult
                    {
                        StoryName = storyNames[i],
                        LoadCase  = caseNames[i],
                        ShearVxKN = vx[i],
                        ShearVyKN = vy[i],
                        MomentMxKNm = mx[i],
                        MomentMyKNm = my[i],
                        TorsionMzKNm = mz[i],
                        AxialPKN = p[i]
                    };
                }
                return result;
            }
            catch (Exception ex)
            {
                RevitETABSLogger.Error($"GetStoryForces error: {ex.Message}");
                return Array.Empty<StoryForceResult>();
            }
        }
    }
}

/*
 * Turns a sorted list of stirrup positions along a member into as few rebar sets as possible.
 * GroupUniformRuns splits the positions into maximal runs whose gaps match within 2 mm. Build
 * walks the runs and hands each one to Emit. Emit asks the caller's loop builder for the stirrup
 * outline at the run's first position, creates one stirrup, and lays it out as a fixed count at a
 * fixed spacing. Exceptions in a run are caught and passed to Log.Warn, so the returned list can
 * hold fewer sets than there are runs.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace RalnoVan.Helpers
{
    /// <summary>
    /// Stirrup layout engine: groups stirrup positions into uniform-spacing runs
    /// and creates one shape-driven stirrup set per run.
    /// </summary>
    public static class StirrupSets
    {
        // Tolerance for subsequent-spacing comparisons (2 mm in ft).
        private static readonly double SpacingTolFt = 2.0 / 304.8;

        /// <summary>
        /// A "run" of stirrups sharing the same spacing: 
        /// Start position, Spacing between consecutive, Count of stirrups.
        /// </summary>
        public sealed record UniformRun(double Start, double Spacing, int Count);

        /// <summary>
        /// Group a list of positions (ascending along-axis) into equal-spacing runs.
        /// </summary>
        public static List<UniformRun> GroupUniformRuns(IReadOnlyList<double> positions)
        {
            var runs = new List<UniformRun>();
            // Null or empty input gives an empty list, and a single position gives one run with
            // spacing 0.
            int n = positions?.Count ?? 0;
            if (n == 0) return runs;
            if (n == 1) { runs.Add(new UniformRun(positions[0], 0.0, 1)); return runs; }

            int i = 0;
            while (i < n)
            {
                // A position left over when the previous run stopped one short of the end becomes
                // a single-bar run: positions 0, 1, 2, 4 give (0, 1, 3) and then (4, 0, 1).
                if (i == n - 1) { runs.Add(new UniformRun(positions[i], 0.0, 1)); break; }
                // Each run takes its spacing from its first gap, and every later gap is compared
                // with that first gap rather than with its neighbour, so drift cannot accumulate
                // past the tolerance.
                double d = positions[i + 1] - positions[i];
                int j = i + 1;
                while (j + 1 < n && Math.Abs((positions[j + 1] - positions[j]) - d) <= SpacingTolFt)
                    j++;
                // Positions 0, 0.5, 1.0, 1.5, 2.25, 3.0 give (0, 0.5, 4) and then (2.25, 0.75, 2);
                // the 0.75 gap after 1.5 closes the first run and belongs to neither run.
                runs.Add(new UniformRun(positions[i], d, j - i + 1));
                i = j + 1;
            }
            return runs;
        }

        /// <summary>
        /// Emit one stirrup set per run.
        /// buildLoop: Func&lt;along, startCorner, IList&lt;Curve&gt;&gt; that builds the loop,
        /// or returns null to skip the run.
        /// </summary>
        public static List<Rebar> Build(
            Document doc, Element host, RebarBarType barType,
            IReadOnlyList<double> positions, XYZ arrayNormal,
            bool alternateHooks, int cornerA, int cornerC,
            Func<double, int, IList<Curve>> buildLoop)
        {
            var sink = new List<Rebar>();
            if (positions == null || positions.Count == 0) return sink;

            var runs = GroupUniformRuns(positions);
            for (int i = 0; i < runs.Count; i++)
            {
                // With alternateHooks, even-indexed runs start at cornerA and odd-indexed runs at
                // cornerC, so neighbouring sets hook on opposite corners; without it, every run
                // uses cornerA.
                int starF = (alternateHooks && (i % 2) == 1) ? cornerC : cornerA;
                Emit(sink, doc, host, barType, runs[i], arrayNormal, starF, buildLoop);
            }
            return sink;
        }

        private static void Emit(List<Rebar> sink, Document doc, Element host, RebarBarType barType,
                                 UniformRun run, XYZ arrayNormal,
                                 int startCorner, Func<double, int, IList<Curve>> buildLoop)
        {
            try
            {
                // The loop is built only for the run's first position; the other bars of the run
                // are placed by the layout below.
                IList<Curve> loop = buildLoop(run.Start, startCorner);
                if (loop == null || loop.Count == 0) return;

                RebarHookType ht = doc.FindRebarHookTypeBest(barType, loop);
                RebarHookOrientation ho = loop.GetBestRebarHookOrientation();
                Rebar stirrup = ArmaduraSegura.Crear(doc,
                    RebarStyle.StirrupTie, barType, ht, ht, host,
                    arrayNormal, loop, ho, ho,
                    true, true);
                // A null result skips the run without adding anything to the returned list.
                if (stirrup == null) return;

                // Single bars, and runs whose spacing is within the tolerance, keep the single-bar
                // layout.
                if (run.Count > 1 && run.Spacing > SpacingTolFt)
                {
                    try
                    {
                        var acc = stirrup.GetShapeDrivenAccessor();
                        if (acc != null)
                        {
                            // The first flag chooses the side of the bar plane toward which the
                            // set extends, and the next two keep the first and last bars.
                            acc.SetLayoutAsNumberWithSpacing(run.Count, run.Spacing, true, true, true);
                            int n = stirrup.NumberOfBarPositions;
                            if (n > 1)
                            {
                                var t0 = acc.GetBarPositionTransform(0).Origin;
                                var tN = acc.GetBarPositionTransform(n - 1).Origin;
                                XYZ actual = tN - t0;
                                // If the last bar landed behind the first relative to arrayNormal,
                                // the layout is redone on the other side so the set extends along
                                // arrayNormal from the run's start.
                                if (actual.DotProduct(arrayNormal) < 0)
                                    acc.SetLayoutAsNumberWithSpacing(run.Count, run.Spacing, false, true, true);
                            }
                        }
                    }
                    catch (Exception ex) { Log.Warn("StirrupSets: SetLayout falló — " + ex.Message); }
                }

                sink.Add(stirrup);
            }
            catch (Exception ex) { Log.Warn("StirrupSets: creación de estribo falló — " + ex.Message); }
        }

        /// <summary>
        /// Default rectangular beam: corners 0..3.
        /// Pick diagonal based on beam approach direction to avoid hook-vs-beam collisions:
        /// Diagonal A = (0, 2) when approaching along dirLong
        /// Diagonal B = (1, 3) when approaching along dirShort
        /// </summary>
        public static (int cornerA, int cornerC) PickHookDiagonal(XYZ beamApproach, XYZ dirLong, XYZ dirShort)
        {
            // A null or zero approach vector falls through to the default diagonal.
            if (beamApproach != null && !beamApproach.IsZeroLength())
            {
                double dL = Math.Abs(beamApproach.DotProduct(dirLong));
                double dS = Math.Abs(beamApproach.DotProduct(dirShort));
                // Absolute values make the sign of the approach irrelevant, and ties go to (0, 2);
                // an approach at 45 degrees to both axes gives equal dot products and returns the
                // default.
                if (dS > dL) return (1, 3);   // beam approaching along short axis
            }
            return (0, 2);   // default (Diagonal A)
        }

        /// <summary>
        /// Hook type for a closed stirrup loop: the 135° seismic hook, or 90° where the model has
        /// none. Null (no hook) when neither exists or the loop is open.
        /// </summary>
        public static RebarHookType? FindRebarHookTypeBest(this Document doc, RebarBarType barType, IList<Curve> loop)
        {
            bool cerrado = loop.Count > 2 && loop[0].GetEndPoint(0).IsAlmostEqualTo(loop[loop.Count - 1].GetEndPoint(1));
            if (!cerrado) return null;
            return RebarUtils.FindHookType(doc, 135) ?? RebarUtils.FindHookType(doc, 90);
        }

        /// <summary>
        /// Left, as every other placer of the add-in gives its stirrups.
        /// </summary>
        public static RebarHookOrientation GetBestRebarHookOrientation(this IList<Curve> loop) => RebarHookOrientation.Left;
    }
}

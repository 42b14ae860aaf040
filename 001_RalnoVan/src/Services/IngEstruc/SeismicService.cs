/*
 * Runs an equivalent static seismic analysis on a structural model and writes the result back as
 * the nodal load cases Sx and Sy. ComputeStaticSeismic groups nodes into levels by elevation and
 * sums each level's weight from self-weight plus dead and live distributed loads. It then derives
 * the period T, the factor C and the base shear V = Z·U·(C/R)·S·P, and shares V over the levels in
 * proportion to W·h^k. While weighing the levels, each level's weight is also split onto its nodes
 * in PesoPorNodo, and ApplyToModel uses that split to place each level force on nodes.
 * DetectStories is also used by the live-load table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RalnoVan.Models.IngEstruc;

namespace RalnoVan.Services.IngEstruc
{
    /// <summary>
    /// Análisis sísmico estático — RNE E.030 (Diseño Sismorresistente).
    /// </summary>
    public static class SeismicService
    {
        /// <summary>
        /// All elevations are in millimetres, and this 300 mm tolerance is used both to group nodes
        /// into a level and to match elements and nodes to a level.
        /// </summary>
        const double StoryTolMm = 300;          // nodos a <30 cm de altura se cuentan juntos en el mismo piso

        // ======================================================================
        // Análisis estático equivalente — E.030 Art. 29
        // ======================================================================

        public static SeismicResult ComputeStaticSeismic(StructuralModel model, SeismicParams p)
        {
            var r = new SeismicResult();
            // An early return leaves every numeric field of the result at its default, so callers
            // should check Warnings before using V.
            if (model.NodeCount == 0 || model.ElementCount == 0)
            {
                r.Warnings.Add("Modelo vacío — importe la estructura primero.");
                return r;
            }

            var stories = DetectStories(model);
            if (stories.Count == 0)
            {
                r.Warnings.Add("No se detectaron pisos sobre la base.");
                return r;
            }

            double hBase = model.Nodes.Min(n => n.Z);
            // Without a given Hn, the height is taken from the highest level down to the lowest
            // node, in metres; for example, a base at 0 and a top level at 9000 mm give hn = 9.0.
            double hn    = p.Hn > 0 ? p.Hn : (stories.Max(s => s.Zmm) - hBase) / 1000.0;   // Art. 29.2.2.a

            // ---- Periodo y factor C — Art. 29.2.2.b: T = hn / CT ; Art. 18.2 --------
            double T  = hn / p.CT;
            var (TpC, TL) = p.Periods;
            // Worked values with TpC = 0.6 and TL = 2.0: T = 0.4 gives 2.5; T = 0.8 gives
            // 2.5·0.6/0.8 = 1.875; T = 2.5 gives 2.5·0.6·2.0/6.25 = 0.48.
            double C = T < TpC ? 2.5
                     : T < TL  ? 2.5 * TpC / T
                               : 2.5 * TpC * TL / (T * T);

            // ---- Pesos por piso — Art. 16 (P = D + fracción de viva) ----------------
            ComputeStoryWeights(model, stories, p.FraccionViva);
            // ComputeStoryWeights has just filled WeightKN and PesoPorNodo on the same level
            // objects, so this sum depends on that call running first.
            double P = stories.Sum(s => s.WeightKN);
            if (P < 1e-6)
            {
                r.Warnings.Add("Peso sísmico nulo — verifique materiales y secciones.");
                return r;
            }

            // ---- Cortante basal — Art. 29.2.2 ---------------------------------------
            double CR = C / p.R;
            // The floor applies to C/R itself; for example, C = 0.48 with R = 8 gives 0.06, which
            // is raised to 0.11.
            if (CR < 0.11)
            {
                r.Warnings.Add($"C/R = {CR:F3} < 0,11: se aplica el mínimo de la E.030 para la fuerza cortante en la base.");
                CR = 0.11;
            }
            // For example, Z = 0.45, U = 1.0, C/R = 0.25 and S = 1.05 give 0.118, so V is 11.8 %
            // of the seismic weight P.
            double ZUCS = p.Z * p.U * CR * p.S;         // α del Art. 29.2.2.a
            double V    = ZUCS * P;

            // ---- Distribución en altura — Art. 29.2.2.b -----------------------------
            double k = T <= 0.5 ? 1.0 : Math.Min(0.75 + 0.5 * T, 2.0);
            // Here k is 1 up to T = 0.5 and otherwise 0.75 + 0.5·T, capped at 2. Two levels of
            // 1000 kN at 3 m and 6 m with k = 1 give den = 9000, so they take V/3 and 2V/3. The
            // forces add up to V whenever den is positive.
            double den = stories.Sum(s => s.WeightKN * Math.Pow(s.HeightM, k));
            foreach (var st in stories)
                st.ForceKN = den > 1e-9 ? st.WeightKN * Math.Pow(st.HeightM, k) / den * V : 0;

            // ---- Avisos -------------------------------------------------------------
            if (T > 2.0 * TL)
                r.Warnings.Add($"T = {T:F2}s > 2·TL = {2*TL:F2}s — estructura muy flexible; " +
                               "el método estático equivalente puede no ser aplicable (use análisis modal).");
            // The dynamic-analysis warning fires above zone 1 when the structure is irregular or
            // hn exceeds 30 m, except for wall systems no taller than 15 m.
            if (p.Zone > 1 && (!p.EsRegular || hn > 30) && !(p.System == StructuralSystem.Muros && hn <= 15))
                r.Warnings.Add($"Con hn = {hn:F1} m en una estructura {(p.EsRegular ? "regular" : "irregular")} " +
                               "la E.030 pide análisis dinámico modal espectral; este análisis estático queda como referencia.");

            // The eccentricity check uses the level centroids from DetectStories, which are plain
            // node averages and are not weighted by mass.
            CheckPlanEccentricity(model, stories, r);

            if (p.EsRegular)
                r.Warnings.Add("Se asume estructura REGULAR en planta y altura (Ia = Ip = 1,00). Verifique las Tablas N°8 y N°9 de la E.030 y corrija si procede.");

            // ---- Resultado ----------------------------------------------------------
            r.R0 = p.R0; r.Ia = p.Ia; r.Ip = p.Ip; r.R = p.R;
            r.Z = p.Z; r.U = p.U; r.S = p.S;
            r.Tp = TpC; r.TL = TL; r.CT = p.CT; r.HnM = hn; r.FraccionViva = p.FraccionViva;
            r.T = T; r.C = C; r.K = k; r.P = P; r.V = V; r.ZUCS_R = ZUCS;
            // These are the same level objects that hold ForceKN and PesoPorNodo, which
            // ApplyToModel reads.
            r.Stories.AddRange(stories);
            r.Summary = $"Z={p.Z:F2} U={p.U:F2} C={C:F2} S={p.S:F2} R={p.R:F0}  →  " +
                        $"V = {ZUCS:F4}·P = {V:F1} kN  ·  T = {T:F2}s  ·  k = {k:F2}  ·  {stories.Count} piso(s)";
            return r;
        }

        // ======================================================================
        // Escribir Sx / Sy como casos de carga nodales en el modelo
        // ======================================================================

        public static void ApplyToModel(StructuralModel model, SeismicResult result)
        {
            // The result is stored on the model before any loads are written.
            model.LastSeismic = result;

            // The default ids 4 and 5 apply only when a case has to be created; an existing
            // seismic case with the same symbol keeps its id.
            LoadCase sx = GetOrCreateCase(model, "Sismo X", "Sx", 4);
            LoadCase sy = GetOrCreateCase(model, "Sismo Y", "Sy", 5);

            // quitar fuerzas sísmicas previas
            model.PointLoads.RemoveAll(pl => pl.CaseId == sx.Id || pl.CaseId == sy.Id);

            // Levels with zero force add no loads.
            foreach (var st in result.Stories.Where(s => s.ForceKN > 0))
            {
                // Each level force is split in proportion to node weight; for example, 300 kN over
                // nodes weighing 20 and 10 gives 200 and 100. The same positive magnitude goes to
                // the X case and to the Y case.
                double wSum = st.PesoPorNodo.Values.Sum();
                if (wSum > 1e-9)
                {
                    foreach (var kv in st.PesoPorNodo)
                    {
                        double f = st.ForceKN * kv.Value / wSum;
                        if (f <= 1e-9) continue;
                        model.PointLoads.Add(new PointLoad { NodeId = kv.Key, CaseId = sx.Id, Direction = LoadDirection.GlobalX, Value = f });
                        model.PointLoads.Add(new PointLoad { NodeId = kv.Key, CaseId = sy.Id, Direction = LoadDirection.GlobalY, Value = f });
                    }
                }
                else if (st.CmNodeId >= 0)
                {
                    // When no node carries weight at this level, the whole force goes to the node
                    // nearest the level centroid.
                    model.PointLoads.Add(new PointLoad { NodeId = st.CmNodeId, CaseId = sx.Id, Direction = LoadDirection.GlobalX, Value = st.ForceKN });
                    model.PointLoads.Add(new PointLoad { NodeId = st.CmNodeId, CaseId = sy.Id, Direction = LoadDirection.GlobalY, Value = st.ForceKN });
                }
            }
        }

        /// <summary>
        /// A match needs the Seismic type and the symbol, compared without regard to case. A new id
        /// is the larger of defId and the highest id plus one; for example, existing ids 1 to 3
        /// give 4 and then 5, and ids up to 7 give 8 and then 9.
        /// </summary>
        static LoadCase GetOrCreateCase(StructuralModel model, string name, string symbol, int defId)
        {
            var existing = model.LoadCases.FirstOrDefault(c =>
                c.Type == LoadCaseType.Seismic && c.Symbol.Equals(symbol, StringComparison.OrdinalIgnoreCase));
            if (existing != null) return existing;
            int id = model.LoadCases.Count > 0 ? Math.Max(defId, model.LoadCases.Max(c => c.Id) + 1) : defId;
            var lc = new LoadCase { Id = id, Name = name, Type = LoadCaseType.Seismic, Symbol = symbol };
            model.LoadCases.Add(lc);
            return lc;
        }

        // ======================================================================
        // Detección de pisos
        // ======================================================================

        /// <summary>Clasifica los nodos por elevación; cada cota distinta (a tolerancia 30 cm) es un nivel.</summary>
        public static List<StoryInfo> DetectStories(StructuralModel model)
        {
            if (model.Nodes.Count == 0) return new List<StoryInfo>();

            double baseZ = model.Nodes.Min(n => n.Z);
            var covers = new List<double>();
            // Elevations are walked in ascending order. Anything within 300 mm of the lowest node
            // counts as base, and a new level starts only when an elevation lies more than 300 mm
            // above the last recorded level. So 3000, 3250 and 3500 give levels at 3000 and 3500,
            // each level taking the lowest elevation of its cluster.
            foreach (double z in model.Nodes.Select(n => n.Z).OrderBy(z => z))
            {
                if (z - baseZ < StoryTolMm) continue;                       // fundación / empotramiento
                if (covers.Count == 0 || z - covers[covers.Count - 1] > StoryTolMm)       // >0.3 m ⇒ nuevo nivel
                    covers.Add(z);
            }

            return covers.Select((z, i) =>
            {
                // This list is never empty, because z comes from a node. The centroid is the plain
                // average of node positions, and the nearest node serves as the fallback load
                // point. Index counts from 1 at the bottom.
                var nod = model.Nodes.Where(n => Math.Abs(n.Z - z) <= StoryTolMm).ToList();
                double cmX = nod.Average(n => n.X), cmY = nod.Average(n => n.Y);
                var nearest = nod.OrderBy(n => Math.Pow(n.X - cmX, 2) + Math.Pow(n.Y - cmY, 2)).First();
                return new StoryInfo { Index = i + 1, Zmm = z, HeightM = (z - baseZ) / 1000.0, CmX = cmX, CmY = cmY, CmNodeId = nearest.Id };
            }).ToList();
        }

        /// <summary>P_i = D + f·L por piso: peso propio y cargas distribuidas de cada elemento; las columnas
        /// reparten a sus dos extremos; en la azotea se toma el 25 % de la carga viva.</summary>
        static void ComputeStoryWeights(StructuralModel model, List<StoryInfo> stories, double fraccionViva)
        {
            // If there is no dead or live case, ids 1 and 2 are assumed.
            int deadId = model.LoadCases.FirstOrDefault(c => c.Type == LoadCaseType.Dead)?.Id ?? 1;
            int liveId = model.LoadCases.FirstOrDefault(c => c.Type == LoadCaseType.Live)?.Id ?? 2;
            StoryInfo azotea = stories.OrderByDescending(s => s.Zmm).FirstOrDefault();

            foreach (var el in model.Elements)
            {
                double lM   = el.Length / 1000.0;
                // Self-weight is UnitWeight times the section area divided by 1e6 times the length
                // in metres.
                double kNmb = el.Material.UnitWeight * el.Section.Area / 1e6 * lM;      // peso propio lineal
                double dL = 0, lL = 0;
                foreach (var d in model.DistLoads.Where(x => x.ElementId == el.Id))     // vigueta: (WStart+WEnd)/2·L
                {
                    // Trapezoidal loads use the average absolute intensity; loads in cases other
                    // than dead and live are ignored.
                    double kN = Math.Abs((d.WStart + d.WEnd) / 2.0) * lM;
                    if      (d.CaseId == deadId) dL += kN;
                    else if (d.CaseId == liveId) lL += kN;
                }
                double total = kNmb + dL;

                // A column gives half its weight to the level at each end. When its lower end is
                // at the base and has no level, both halves go to the top level; for example, a 10
                // kN column standing on the foundation adds all 10 kN to its top level.
                if (el.Type == ElementType.Column)
                {
                    var alto = el.NodeI.Z >= el.NodeJ.Z ? el.NodeI : el.NodeJ;
                    var bajo = el.NodeI.Z >= el.NodeJ.Z ? el.NodeJ : el.NodeI;
                    var sTop = FindStory(alto.Z, stories);
                    var sBot = FindStory(bajo.Z, stories);
                    AddToStory(sTop, (total + LiveFactor(sTop, azotea, fraccionViva) * lL) / 2.0, alto);
                    if (sBot != null)
                        AddToStory(sBot, (total + LiveFactor(sBot, azotea, fraccionViva) * lL) / 2.0, bajo);
                    else
                        AddToStory(sTop, (total + LiveFactor(sTop, azotea, fraccionViva) * lL) / 2.0, alto);
                }
                else
                {
                    // Other elements go to the level at their midpoint elevation. If no level is
                    // within 300 mm, FindStory returns null and AddToStory drops the weight.
                    var st = FindStory((el.NodeI.Z + el.NodeJ.Z) / 2.0, stories);
                    AddToStory(st, total + LiveFactor(st, azotea, fraccionViva) * lL, el.NodeI, el.NodeJ);
                }
            }
        }

        static StoryInfo FindStory(double zMm, List<StoryInfo> stories) =>
            stories.FirstOrDefault(s => Math.Abs(s.Zmm - zMm) <= StoryTolMm);

        /// <summary>
        /// The roof is recognised by reference and always takes 25 % of live load, whatever the
        /// fraccionViva value.
        /// </summary>
        static double LiveFactor(StoryInfo st, StoryInfo azotea, double fraccionViva) => ReferenceEquals(st, azotea) ? 0.25 : fraccionViva;

        internal static void AddToStory(StoryInfo st, double kn, params StructuralNode[] nodos)
        {
            // Weight on a missing level, and zero or negative weight, is discarded.
            if (st == null || kn <= 0) return;
            st.WeightKN += kn;
            var en = nodos.Where(n => Math.Abs(n.Z - st.Zmm) <= StoryTolMm).ToList();
            // The weight still counts in the level total even when none of the given nodes sits at
            // the level. ApplyToModel divides by the sum of the node weights, so the full level
            // force is still applied.
            if (en.Count == 0) return;                                              // nivel del extremo opuesto
            double each = kn / en.Count;
            foreach (var n in en)
                st.PesoPorNodo[n.Id] = st.PesoPorNodo.TryGetValue(n.Id, out double cur) ? cur + each : each;
        }

        /// <summary>E.030 supone excentricidad accidental del 5 % de la dimensión — se advierte si el CM
        /// ya se desvía más del 20 % (criterio de irregularidad torsional).</summary>
        static void CheckPlanEccentricity(StructuralModel model, List<StoryInfo> stories, SeismicResult r)
        {
            // The plan bounding box covers all nodes, and each side is clamped to at least 1 so
            // the 20 % limits are never zero; for example, a 20000 mm span flags a centroid more
            // than 4000 mm from the box centre.
            double x0 = model.Nodes.Min(n => n.X), x1 = model.Nodes.Max(n => n.X);
            double y0 = model.Nodes.Min(n => n.Y), y1 = model.Nodes.Max(n => n.Y);
            double lx = Math.Max(x1 - x0, 1), ly = Math.Max(y1 - y0, 1);
            double cx = (x0 + x1) / 2, cy = (y0 + y1) / 2;
            foreach (var s in stories)
            {
                double dx = Math.Abs(s.CmX - cx), dy = Math.Abs(s.CmY - cy);
                if (dx > 0.2 * lx || dy > 0.2 * ly)
                    r.Warnings.Add($"Piso {s.Index}: excentricidad CM ({dx/1000.0:F2} m, {dy/1000.0:F2} m) " +
                                    $"> 20% de la dimensión en planta — revisar torsión (E.030, irregularidad torsional, Tabla N°9).");
            }
        }
    }
}

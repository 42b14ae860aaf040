/*
 * Solves a linear three-dimensional frame, with six degrees of freedom per node, for every load
 * case using one shared stiffness matrix. AnalyzeCases checks the supports and numbers the free
 * equations. It assembles a sparse global stiffness from each bar's local matrix, condensed for
 * end releases and rotated to global axes, and pins equations that have no stiffness. It factors
 * once with a skyline LDLᵀ, or falls back to Jacobi-preconditioned conjugate gradient. Each case
 * then gets its own load vector and solution in parallel, is rejected if it is unconverged or
 * implausibly large, and becomes node displacements, bar end forces and support reactions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RalnoVan.Models.IngEstruc;

namespace RalnoVan.Services.IngEstruc.FEM
{
    public sealed class FrameFEMEngine
    {
        /// <summary>
        /// Degrees of freedom per node, in the order X, Y, Z translation and then X, Y, Z rotation.
        /// Node Id times six gives the node's first global index, so node ids must stay below
        /// Nodes.Count.
        /// </summary>
        const int NDOF = 6;
        /// <summary>
        /// Loads are multiplied by this on entry and forces are divided by it on exit. Dividing
        /// coordinates and lengths by the same factor gives the metres printed in messages.
        /// </summary>
        const double KN_TO_N = 1000.0;
        /// <summary>
        /// Caps the factor-and-retry loop: once this many singular pivots have been pinned, the
        /// model is rejected instead of being patched further.
        /// </summary>
        const int MaxMecanismos = 40;

        /// <summary>
        /// Mechanism text from the current run, kept so a later implausible-displacement error can
        /// repeat it next to the worst node.
        /// </summary>
        string? _avisoMecanismos;

        /// <summary>
        /// Returns one CaseResults per case, keyed by LoadCase.Id. Any rejected model or case
        /// throws InvalidOperationException. Cancellation is checked between stages and between
        /// cases, not inside a factorization or a solve.
        /// </summary>
        public System.Collections.Generic.Dictionary<int, CaseResults> AnalyzeCases(
            StructuralModel model, IReadOnlyList<LoadCase> cases, IProgress<string>? progress = null,
            CancellationToken ct = default)
        {
            // Both warning state and the method text live on the instance and are reset here, so
            // overlapping calls on one instance would mix their messages.
            Avisos.Clear();
            _avisoMecanismos = null;
            if (model.Nodes.Count < 2 || model.Elements.Count < 1)
                throw new InvalidOperationException("El modelo necesita al menos 2 nodos y 1 elemento.");
            // Six restraints are the least that can stop rigid-body motion in 3D, but reaching the
            // count does not prove stability; remaining mechanisms surface as singular pivots
            // during factorization.
            int restr = ContarRestricciones(model);
            if (restr < 6)
                throw new InvalidOperationException(
                    $"Apoyos insuficientes: solo {restr} grado(s) de libertad restringido(s). " +
                    "Se necesitan al menos 6.");

            int totalDOF = model.Nodes.Count * NDOF;

            // 1. Mapeo GDL libres (solo la topología: una vez, no depende de los casos)
            progress?.Report("Numerando grados de libertad...");
            // Maps every global index to its free-equation number, or -1 where the node is
            // restrained there.
            var freeDOF = BuildFreeDOFMap(model, totalDOF);
            int nFree = freeDOF.Count(id => id >= 0);
            if (nFree == 0) throw new InvalidOperationException("Todos los GDL están restringidos.");

            // 2. Ensamblar rigidez dispersa y estabilizar neutrales
            progress?.Report($"Ensamblando matriz de rigidez ({nFree} GDL libres)...");
            var K = new SparseMatrix(nFree);
            AssembleSparseK(model, freeDOF, K);
            var unstable = StabilizeUnstableDofs(K);
            if (unstable.Count > 0)
                Avisos.Add($"{unstable.Count} grado(s) de libertad sin rigidez (por ejemplo, giros de nudos donde " +
                           "todas las barras llegan articuladas) se fijaron para poder resolver; no reciben carga.");

            // 3. Factorización
            ct.ThrowIfCancellationRequested();
            progress?.Report($"Factorizando la matriz ({nFree} GDL)...");
            var sueltos = new List<int>();
            SkylineSolver.Factorizacion? factor = null;
            // The direct path is used only when the estimated skyline storage is at most 60
            // million entries; above that, factor stays null and every case goes to conjugate
            // gradient.
            if (SkylineSolver.EstimarEntradas(K) <= 60_000_000L)
            {
                for (int intento = 0; intento <= MaxMecanismos; intento++)
                {
                    // Each attempt factors the whole matrix again, because pinning one equation
                    // changes all later factors; a zero pivot is reported by its free index in
                    // GdlSingular.
                    factor = SkylineSolver.Factorizar(K);
                    if (factor.Exito) break;
                    // A negative GdlSingular means failure without a pivot to blame, so the direct
                    // path is dropped and the iterative solver runs on the matrix with whatever
                    // equations were already pinned.
                    if (factor.GdlSingular < 0) { factor = null; break; }
                    if (intento == MaxMecanismos)
                        throw new InvalidOperationException(
                            $"El modelo tiene más de {MaxMecanismos} puntos sueltos. " + DescribirMecanismos(model, freeDOF, sueltos));
                    // Trace: if pivot 17 is near zero, 17 is recorded, constrained and the loop
                    // retries; a node loose in three translations costs up to three retries.
                    sueltos.Add(factor.GdlSingular);
                    // Se restringe igual que si hubiera un apoyo: con la escala de la diagonal original, porque el pivote es casi cero.
                    K.ConstrainDofs(new HashSet<int> { factor.GdlSingular }, DiagonalDeReferencia(K, factor.DiagonalOriginal));
                    factor = null;
                    ct.ThrowIfCancellationRequested();
                }
            }
            if (sueltos.Count > 0)
            {
                // Stored both as a warning and for reuse in the displacement-limit error below.
                _avisoMecanismos = DescribirMecanismos(model, freeDOF, sueltos);
                Avisos.Add(_avisoMecanismos);
            }
            MetodoSolucion = factor != null
                ? $"Directo LDLᵀ en perfil (skyline) · {nFree} GDL libres"
                : $"Gradiente conjugado precondicionado (Jacobi), tolerancia 1×10⁻⁸ · {nFree} GDL libres";

            // 4. Resolver cada caso con la misma matriz ya estabilizada: se factoriza una vez y cada caso no es más que
            //    sustituir con la misma factorización. En paralelo: solo lee K.
            ct.ThrowIfCancellationRequested();
            progress?.Report($"Resolviendo {cases.Count} caso(s)...");
            // Each task builds its own force vector and only reads K, factor, model and the maps,
            // so the tasks need no locking. Task.WaitAll rethrows any task failure wrapped in
            // AggregateException.
            var resueltos = cases.Select(lc => Task.Run(() =>
            {
                double[] F = BuildForceVector(model, lc, freeDOF, nFree);
                // A pinned equation with zero load solves to zero, so pinned points report neither
                // movement nor reaction.
                foreach (int d in unstable) F[d] = 0.0;
                foreach (int d in sueltos)  F[d] = 0.0;     // sin rigidez: ni flecha ni reacción

                if (factor != null)
                    return (lc, solucion: SkylineSolver.Sustituir(factor, F), converge: true, residual: 0.0);

                var (solucion, convergio, _, residual) = SparseCGSolver.SolveDetailed(K, F);
                // An unconverged CG run is still accepted when its residual is below 1e-5.
                return (lc, solucion, convergio || residual < 1e-5, residual);
            })).ToArray();
            Task.WaitAll(resueltos);

            var results = new Dictionary<int, CaseResults>();
            // Results are gathered sequentially in case order; a case with a duplicate Id
            // overwrites the earlier one.
            foreach (var t in resueltos)
            {
                ct.ThrowIfCancellationRequested();
                var (lc, U_free, converge, residual) = t.Result;
                if (!converge)
                    throw new InvalidOperationException(
                        $"El caso «{lc.Name}» no se pudo resolver (residual {residual:E1}). " +
                        "Revise apoyos y conexiones del modelo.");

                // Largest absolute free value, mixing translations and rotations; an empty vector
                // gives zero.
                double max = U_free.Length > 0 ? U_free.Max(v => Math.Abs(v)) : 0.0;
                double limite = LimiteFisico(model);
                // One non-finite or oversized case aborts the whole analysis, and the message
                // names the worst node and any pinned mechanisms.
                if (double.IsNaN(max) || max > limite)
                    throw new InvalidOperationException(
                        $"El caso «{lc.Name}» dio un desplazamiento de {max / KN_TO_N:F1} m, muy por " +
                        $"encima del límite razonable de {limite / KN_TO_N:F2} m para este modelo. " +
                        PeorNodo(model, U_free, freeDOF) + " " +
                        (string.IsNullOrEmpty(_avisoMecanismos) ? "" : _avisoMecanismos));

                progress?.Report($"Extrayendo resultados — caso {lc.Name}...");
                results[lc.Id] = ExtractCaseResults(model, U_free, freeDOF, lc);
            }
            return results;
        }

        /// <summary>
        /// Groups pinned free equations by node and lists at most the six lowest node ids, each
        /// with coordinates, how many components were pinned and how many elements attach there,
        /// then counts the remaining nodes. Example: pins on node 4 components 0–2 and all six on
        /// node 9 give "2 punto(s)… nodo 4 … [3 GDL sueltos, …]; nodo 9 … [totalmente suelto, …]".
        /// </summary>
        static string DescribirMecanismos(StructuralModel model, int[] freeDOF, List<int> gdls)
        {
            if (gdls.Count == 0) return "";
            var porNodo = new Dictionary<int, List<int>>();
            foreach (int g in gdls)
            {
                var (id, comp) = NodoYComponente(freeDOF, g);
                // Free indices absent from the map are dropped, and an empty grouping returns an
                // empty string.
                if (id < 0) continue;
                if (!porNodo.TryGetValue(id, out var lista)) porNodo[id] = lista = new List<int>();
                lista.Add(comp);
            }
            if (porNodo.Count == 0) return "";

            var partes = new List<string>();
            foreach (var kv in porNodo.OrderBy(k => k.Key).Take(6))
            {
                var nodo = model.Nodes.FirstOrDefault(n => n.Id == kv.Key);
                int conectados = model.Elements.Count(e => e.NodeI.Id == kv.Key || e.NodeJ.Id == kv.Key);
                string where = nodo != null
                    ? $"({nodo.X / KN_TO_N:F2}, {nodo.Y / KN_TO_N:F2}, {nodo.Z / KN_TO_N:F2}) m"
                    : "";
                string falta = kv.Value.Count >= 6 ? "totalmente suelto" : $"{kv.Value.Count} GDL sueltos";
                partes.Add($"nodo {kv.Key} {where} [{falta}, {conectados} elem.]");
            }
            string extra = porNodo.Count > partes.Count ? $" y {porNodo.Count - partes.Count} nodo(s) más" : "";
            return $"{porNodo.Count} punto(s) sin sujeción, restringidos para poder resolver: " +
                   string.Join("; ", partes) + extra +
                   ". Falta un apoyo o una conexión ahí; revise el modelo.";
        }

        /// <summary>Nodo y componente (0 traslación X … 5 giro Z) de un GDL libre dado.</summary>
        static (int nodoId, int componente) NodoYComponente(int[] freeDOF, int gdlLibre)
        {
            // The map only goes from global to free, so this is a linear search. A hit at global
            // index i means node i/6 and component i%6; for example, i = 27 gives node 4,
            // component 3 (rotation X).
            for (int i = 0; i < freeDOF.Length; i++)
                if (freeDOF[i] == gdlLibre) return (i / 6, i % 6);
            return (-1, -1);
        }

        /// <summary>Diagonal representativa: la original si no es nula, si no la mayor de la matriz.</summary>
        static double DiagonalDeReferencia(SparseMatrix K, double original)
        {
            // The pivot's diagonal before elimination is the natural scale when it is not zero.
            double abs = Math.Abs(original);
            if (abs > 1e-12) return abs;
            double max = 0.0;
            for (int i = 0; i < K.Size; i++) max = Math.Max(max, Math.Abs(K.GetDiagRaw(i)));
            // When every diagonal is zero, 1.0 keeps the constraint scale nonzero.
            return max > 0 ? max : 1.0;
        }

        /// <summary>
        /// Picks the free equation with the largest absolute value and names its node, its
        /// component and up to three of the longest connected elements. It returns an empty string
        /// if every value is zero or the node id is not in the model.
        /// </summary>
        static string PeorNodo(StructuralModel model, double[] u, int[] freeDOF)
        {
            int peor = -1;
            double maxAbs = 0.0;
            for (int i = 0; i < u.Length; i++)
                if (Math.Abs(u[i]) > maxAbs) { maxAbs = Math.Abs(u[i]); peor = i; }
            if (peor < 0) return "";

            var (nodoId, comp) = NodoYComponente(freeDOF, peor);
            var nodo = model.Nodes.FirstOrDefault(n => n.Id == nodoId);
            if (nodo == null) return "";

            string[] comps = { "traslación X", "traslación Y", "traslación Z", "giro X", "giro Y", "giro Z" };
            var conectados = model.Elements
                .Where(e => e.NodeI.Id == nodoId || e.NodeJ.Id == nodoId)
                .ToList();
            var nombres = conectados
                .OrderByDescending(e => e.Length)
                .Take(3)
                .Select(e => $"{e.Label} ({e.Length / KN_TO_N:F1} m)")
                .ToList();
            string lista = nombres.Count > 0
                ? $"{conectados.Count} elemento(s): {string.Join(", ", nombres)}"
                : "sin elementos conectados";

            return $"El punto que más se mueve es el nodo {nodoId} en " +
                   $"({nodo.X / KN_TO_N:F2}, {nodo.Y / KN_TO_N:F2}, {nodo.Z / KN_TO_N:F2}) m, " +
                   $"en {comps[comp]}, con {lista}. Revise ahí.";
        }

        static double LimiteFisico(StructuralModel model)
        {
            // Una estructura real, sometida a una carga real, no se mueve más que una fracción de su propia escala. Si el
            // cálculo da algo muy por encima, no es un resultado sino ruido numérico.
            double ancho = model.Nodes.Max(n => n.X) - model.Nodes.Min(n => n.X);
            // Example: nodes spanning 20000 by 10000 by 6000 (printed as 20, 10 and 6 m) give a
            // diagonal of about 23152, so the limit is about 1158, printed as 1.16 m.
            double largo = model.Nodes.Max(n => n.Y) - model.Nodes.Min(n => n.Y);
            double alto  = model.Nodes.Max(n => n.Z) - model.Nodes.Min(n => n.Z);
            double escala = Math.Sqrt(ancho * ancho + largo * largo + alto * alto);
            // The floor of 100 (0.10 m as printed) keeps very small models from rejecting ordinary
            // results.
            return Math.Max(escala * 0.05, 100.0);
        }

        /// <summary>
        /// Si un grado de libertad no tiene rigidez apreciable (por ejemplo, un nudo al que todas las barras llegan articuladas),
        /// la matriz es singular. Las ecuaciones cuya diagonal queda por debajo de 1e-8 veces la mayor se fijan con la escala de
        /// la matriz. Devuelve las ecuaciones tocadas: el llamador deja en cero su fuerza.
        /// </summary>
        static HashSet<int> StabilizeUnstableDofs(SparseMatrix K)
        {
            double maxDiag = 0.0;
            for (int i = 0; i < K.Size; i++) maxDiag = Math.Max(maxDiag, Math.Abs(K.GetDiagRaw(i)));
            // An all-zero diagonal returns an empty set and leaves the matrix untouched.
            if (maxDiag <= 0) return new HashSet<int>();

            var unstable = new HashSet<int>();
            // Example: a largest diagonal of 2e9 gives a threshold of 20, so every equation whose
            // diagonal is below 20 is constrained with scale 2e9.
            double minimo = maxDiag * 1e-8;
            for (int i = 0; i < K.Size; i++)
                if (Math.Abs(K.GetDiagRaw(i)) < minimo) unstable.Add(i);
            if (unstable.Count > 0)
            {
                // Con la escala de la matriz, no con la diagonal actual: los grados de libertad neutrales le han aportado casi nada.
                K.ConstrainDofs(unstable, maxDiag);
            }
            return unstable;
        }

        // ══════════════════════════════════════
        //  RESULTADOS
        // ══════════════════════════════════════
        static CaseResults ExtractCaseResults(StructuralModel model, double[] U_free,
            int[] freeDOF, LoadCase lc)
        {
            // Reads the free solution back into full per-node vectors, then recomputes element
            // forces and reactions from the same displacements.
            var cr = new CaseResults { Name = lc.Name };

            foreach (var node in model.Nodes)
            {
                // Restrained components come back as zero through GetDisp.
                int gd = node.Id * NDOF;
                cr.NodeDisp[node.Id] = new[] {
                    GetDisp(U_free, freeDOF, gd + 0), GetDisp(U_free, freeDOF, gd + 1),
                    GetDisp(U_free, freeDOF, gd + 2), GetDisp(U_free, freeDOF, gd + 3),
                    GetDisp(U_free, freeDOF, gd + 4), GetDisp(U_free, freeDOF, gd + 5),
                };
            }

            foreach (var el in model.Elements)
                cr.ElemForce[el.Id] = ComputeElementEndForces(el, U_free, freeDOF, lc, model);

            // Only nodes with at least one restraint appear in the reactions.
            var reactions = ComputeReactions(model, U_free, freeDOF, lc);
            foreach (var kv in reactions)
                cr.NodeReac[kv.Key] = kv.Value;

            return cr;
        }

        // ══════════════════════════════════════
        //  ENSAMBLE
        // ══════════════════════════════════════
        static int ContarRestricciones(StructuralModel model)
        {
            int n = 0;
            // Counts every restraint flag, even on nodes that no element reaches.
            foreach (var nd in model.Nodes)
            {
                if (nd.FixUx) n++;
                if (nd.FixUy) n++;
                if (nd.FixUz) n++;
                if (nd.FixRx) n++;
                if (nd.FixRy) n++;
                if (nd.FixRz) n++;
            }
            return n;
        }

        static int[] BuildFreeDOFMap(StructuralModel model, int totalDOF)
        {
            var map = new int[totalDOF];
            // -1 marks a restrained equation, which is then left out of K and F.
            for (int i = 0; i < totalDOF; i++) map[i] = -1;

            int freeId = 0;
            // Free equations are numbered in node-list order. Example: node 0 restrains Ux, Uy and
            // Uz, and node 1 is free; then map[0..2] = -1, map[3..5] = 0..2 and map[6..11] = 3..8.
            foreach (var node in model.Nodes)
            {
                int gd = node.Id * NDOF;
                bool[] fixes = { node.FixUx, node.FixUy, node.FixUz, node.FixRx, node.FixRy, node.FixRz };
                for (int d = 0; d < NDOF; d++)
                {
                    if (!fixes[d]) map[gd + d] = freeId++;
                }
            }
            return map;
        }

        static void AssembleSparseK(StructuralModel model, int[] freeDOF, SparseMatrix K)
        {
            foreach (var el in model.Elements)
            {
                var kL = ComputeLocalStiffness(el);
                // Releases are condensed in local axes, where hinge rotations are defined, before
                // rotating to global.
                var released = GetReleasedLocalDofs(el);
                if (released.Length > 0)
                    CondenseReleases(kL, null, released);

                var T = ComputeTransformMatrix(el);
                // Forms Tᵀ·kL·T.
                var kG = TransformStiffness(kL, T);
                var dofs = GetElementGlobalDOFs(el);

                // Rows and columns of restrained equations are skipped, so supports act by
                // omission; elements sharing a node add into the same entries through K.Add.
                for (int i = 0; i < 12; i++)
                {
                    int fi = freeDOF[dofs[i]];
                    if (fi < 0) continue;
                    for (int j = 0; j < 12; j++)
                    {
                        int fj = freeDOF[dofs[j]];
                        if (fj < 0) continue;
                        double val = kG[i, j];
                        // Near-zero products are not stored, which keeps the sparse pattern small.
                        if (Math.Abs(val) > 1e-20)
                            K.Add(fi, fj, val);
                    }
                }
            }
        }

        static double[] BuildForceVector(StructuralModel model, LoadCase lc,
            int[] freeDOF, int nFree)
        {
            var F = new double[nFree];

            // Direction is cast to a component offset of 0 to 5. Loads on node ids not in the
            // model, or on restrained components, are skipped.
            foreach (var load in model.PointLoads.Where(p => p.CaseId == lc.Id))
            {
                var nd = model.GetNode(load.NodeId);
                if (nd == null) continue;
                int gd = (nd.Id * NDOF) + (int)load.Direction;
                int fid = gd < freeDOF.Length ? freeDOF[gd] : -1;
                if (fid < 0) continue;
                F[fid] += load.Value * ((int)load.Direction < 3 ? KN_TO_N : 1_000_000.0);
            }

            foreach (var el in model.Elements)
            {
                var fixedEnd = ComputeElementLocalLoadVector(el, lc, model);
                if (fixedEnd == null) continue;

                // The condensed stiffness from assembly is not kept, so a fresh one is condensed
                // here together with the load vector; the released end's share of the load moves
                // onto the remaining equations.
                var released = GetReleasedLocalDofs(el);
                if (released.Length > 0)
                {
                    var kLoad = ComputeLocalStiffness(el);
                    CondenseReleases(kLoad, fixedEnd, released);
                }
                var T = ComputeTransformMatrix(el);
                var fixedEndG = new double[12];
                // Rotates to global with Tᵀ, since the rows of T are the local axes.
                for (int i = 0; i < 12; i++)
                {
                    double sum = 0.0;
                    for (int k = 0; k < 12; k++) sum += T[k, i] * fixedEnd[k];
                    fixedEndG[i] = sum;
                }
                var dofs = GetElementGlobalDOFs(el);
                for (int i = 0; i < 12; i++)
                {
                    int fi = freeDOF[dofs[i]];
                    if (fi < 0) continue;
                    // Added as equivalent nodal loads; shares on restrained equations are dropped
                    // here and reappear in ComputeReactions.
                    F[fi] += fixedEndG[i];
                }
            }

            return F;
        }

        static double[]? ComputeElementLocalLoadVector(StructuralElement el, LoadCase lc, StructuralModel model)
        {
            const double KN_M2ENKNM = 1_000_000.0;
            double wx = 0, wy = 0, wz = 0;
            double wxLoc = 0, wyLoc = 0, wzLoc = 0;

            if (lc.Type == LoadCaseType.Dead)
            {
                // Self-weight per unit length is UnitWeight times Area divided by 1e6, applied
                // along negative global Z.
                double gammaKNm3 = el.Material.UnitWeight * el.Section.Area / KN_M2ENKNM;
                wz -= gammaKNm3;
            }

            foreach (var dl in model.DistLoads.Where(d => d.ElementId == el.Id && d.CaseId == lc.Id))
            {
                // A trapezoid is replaced by its average, which keeps the total. For example,
                // WStart 2 and WEnd 6 act as a uniform 4.
                double avg = (dl.WStart + dl.WEnd) / 2.0;
                switch (dl.Direction)
                {
                    case LoadDirection.GlobalX: wx += avg; break;
                    case LoadDirection.GlobalY: wy += avg; break;
                    case LoadDirection.GlobalZ: wz += avg; break;
                    case LoadDirection.LocalX:  wxLoc += avg; break;
                    case LoadDirection.LocalY:  wyLoc += avg; break;
                    case LoadDirection.LocalZ:  wzLoc += avg; break;
                }
            }

            // Null tells every caller that the element carries no load in this case.
            if (wx == 0 && wy == 0 && wz == 0 && wxLoc == 0 && wyLoc == 0 && wzLoc == 0) return null;

            double L = el.Length;
            var T = ComputeTransformMatrix(el);
            // Each row of the rotation block is a local axis in global components, so these dot
            // products project the global intensities onto the local axes; local intensities are
            // added unchanged.
            double wlx = T[0, 0] * wx + T[0, 1] * wy + T[0, 2] * wz + wxLoc;
            double wly = T[1, 0] * wx + T[1, 1] * wy + T[1, 2] * wz + wyLoc;
            double wlz = T[2, 0] * wx + T[2, 1] * wy + T[2, 2] * wz + wzLoc;

            // Cargas de empotramiento perfecto de una carga uniforme: fuerzas wL/2 en cada extremo y momentos wL²/12.
            var F = new double[12];
            // Example: wly = 2 over L = 4000 gives end forces of 4000 and moments of 2·4000²/12 ≈
            // 2.67e6. The signs of the moments match the coupling signs in ComputeLocalStiffness.
            F[0] = wlx * L / 2; F[6] = wlx * L / 2;
            F[1] = +wly * L / 2;        F[5] = -wly * L * L / 12;
            F[7] = +wly * L / 2;        F[11] = +wly * L * L / 12;
            F[2] = wlz * L / 2; F[4] = +wlz * L * L / 12;
            F[8] = wlz * L / 2; F[10] = -wlz * L * L / 12;
            return F;
        }

        static double GetDisp(double[] U_free, int[] freeDOF, int globalIdx)
        {
            // Indices beyond the map or on restrained components read as zero displacement.
            if (globalIdx >= freeDOF.Length) return 0.0;
            int fid = freeDOF[globalIdx];
            return fid >= 0 ? U_free[fid] : 0.0;
        }

        // ══════════════════════════════════════
        //  ESFUERZOS EN ELEMENTO
        // ══════════════════════════════════════
        /// <summary>
        /// Esfuerzos en los extremos del elemento (convención cortante/momento del ingeniero).
        /// Índices: 0=Axial, 1=Vy, 2=Vz, 3=Torsión,
        ///          4=M_y I, 5=M_y J, 6=M_z I, 7=M_z J,
        ///          8=carga distribuida local y, 9=carga distribuida local z.
        /// </summary>
        static double[] ComputeElementEndForces(StructuralElement el, double[] U_free, int[] freeDOF,
            LoadCase lc, StructuralModel model)
        {
            var T = ComputeTransformMatrix(el);
            var kL = ComputeLocalStiffness(el);

            var released = GetReleasedLocalDofs(el);
            var fixedEndFull = ComputeElementLocalLoadVector(el, lc, model);
            // CondenseReleases changes the vector in place, so the copy keeps the unreduced wL/2
            // terms for recovering the load intensity.
            var fixedEndUnreduced = fixedEndFull != null ? (double[])fixedEndFull.Clone() : null;
            if (released.Length > 0)
                CondenseReleases(kL, fixedEndFull, released);

            var uG = new double[12];
            var dofs = GetElementGlobalDOFs(el);
            for (int i = 0; i < 12; i++)
            {
                int fi = freeDOF[dofs[i]];
                uG[i] = fi >= 0 ? U_free[fi] : 0.0;
            }

            // Local displacements are T·uG.
            var uL = new double[12];
            for (int i = 0; i < 12; i++)
                for (int k = 0; k < 12; k++)
                    uL[i] += T[i, k] * uG[k];

            var fL = new double[12];
            for (int i = 0; i < 12; i++)
                for (int j = 0; j < 12; j++)
                    fL[i] += kL[i, j] * uL[j];
            // End forces are kL·u minus the equivalent nodal loads, so a loaded bar with no
            // displacement still shows its fixed-end forces.
            if (fixedEndFull != null)
            {
                for (int i = 0; i < 12; i++)
                    fL[i] -= fixedEndFull[i];
            }

            // Shears and J-end moments are negated to change from the stiffness sign convention to
            // the engineering one. Forces are divided by 1000 and moments by 1,000,000, undoing
            // the load scaling.
            double N_I = fL[0] / KN_TO_N;
            double Vy_I = -fL[1] / KN_TO_N;
            double Vz_I = -fL[2] / KN_TO_N;
            double T_I = fL[3] / 1_000_000.0;
            double My_I = fL[4] / 1_000_000.0;
            double My_J = -fL[10] / 1_000_000.0;
            double Mz_I = fL[5] / 1_000_000.0;
            double Mz_J = -fL[11] / 1_000_000.0;

            double qy_mid = 0, qz_mid = 0;
            if (fixedEndUnreduced != null && el.Length > 1e-9)
            {
                // Doubling wL/2 and dividing by L recovers w; for example, 4000·2/4000 = 2.
                qy_mid = fixedEndUnreduced[1] * 2.0 / el.Length;
                qz_mid = fixedEndUnreduced[2] * 2.0 / el.Length;
            }

            return new[] {
                N_I, Vy_I, Vz_I, T_I, My_I, My_J, Mz_I, Mz_J,
                qy_mid, qz_mid,
            };
        }

        // ══════════════════════════════════════
        //  REACCIONES
        // ══════════════════════════════════════
        static Dictionary<int, double[]> ComputeReactions(StructuralModel model,
            double[] U_free, int[] freeDOF, LoadCase lc)
        {
            var acc = new Dictionary<int, double[]>();
            // Creates each node's six-slot accumulator on first use.
            var nodeAcc = new Func<int, double[]>(id =>
            {
                if (!acc.TryGetValue(id, out var v)) acc[id] = v = new double[6];
                return v;
            });

            foreach (var el in model.Elements)
            {
                var T = ComputeTransformMatrix(el);
                var kL = ComputeLocalStiffness(el);

                var fixedEnd = ComputeElementLocalLoadVector(el, lc, model);
                var released = GetReleasedLocalDofs(el);
                if (released.Length > 0)
                    CondenseReleases(kL, fixedEnd, released);

                var dofs = GetElementGlobalDOFs(el);
                var uG = new double[12];
                for (int i = 0; i < 12; i++)
                {
                    int fi = freeDOF[dofs[i]];
                    uG[i] = fi >= 0 ? U_free[fi] : 0.0;
                }

                var uL = new double[12];
                for (int i = 0; i < 12; i++)
                    for (int k = 0; k < 12; k++)
                        uL[i] += T[i, k] * uG[k];

                var fToEnd = new double[12];
                for (int i = 0; i < 12; i++)
                {
                    double sum = 0.0;
                    for (int j = 0; j < 12; j++)
                        sum += kL[i, j] * uL[j];
                    fToEnd[i] = fixedEnd != null ? sum - fixedEnd[i] : sum;
                }

                // Rotates end forces back to global with Tᵀ before summing them at the nodes.
                var fG = new double[12];
                for (int i = 0; i < 12; i++)
                {
                    double sum = 0.0;
                    for (int k = 0; k < 12; k++)
                        sum += T[k, i] * fToEnd[k];
                    fG[i] = sum;
                }

                // Every element adds to both of its nodes, but only restrained components are read
                // below.
                var accI = nodeAcc(el.NodeI.Id);
                var accJ = nodeAcc(el.NodeJ.Id);
                for (int d = 0; d < 6; d++)
                {
                    accI[d] += fG[d];
                    accJ[d] += fG[6 + d];
                }
            }

            var pointReactions = new Dictionary<int, double[]>();
            // Point loads at a support go straight into that support and never through the bars,
            // so they are subtracted from the element sum.
            foreach (var load in model.PointLoads.Where(p => p.CaseId == lc.Id))
            {
                int dIdx = (int)load.Direction;
                // Directions outside 0 to 5 are ignored here.
                if (dIdx < 0 || dIdx > 5) continue;
                if (!pointReactions.TryGetValue(load.NodeId, out var pr))
                    pointReactions[load.NodeId] = pr = new double[6];
                pr[dIdx] += load.Value * (dIdx < 3 ? KN_TO_N : 1_000_000.0);
            }

            var results = new Dictionary<int, double[]>();
            foreach (var node in model.Nodes)
            {
                var restrained = new[] { node.FixUx, node.FixUy, node.FixUz, node.FixRx, node.FixRy, node.FixRz };
                // Nodes with no restraint get no entry.
                if (!restrained.Any(r => r)) continue;

                var accVec = acc.TryGetValue(node.Id, out var val) ? val : new double[6];
                pointReactions.TryGetValue(node.Id, out var ptRxn);

                var result = new double[6];
                for (int d = 0; d < 6; d++)
                {
                    if (!restrained[d]) continue;
                    // Example: an element sum of 120000 in Z at a support that also carries a
                    // point load of -20 kN gives 120000 + 20000 = 140000, reported as 140.
                    double rForce = accVec[d] - (ptRxn != null ? ptRxn[d] : 0.0);
                    // Translations are divided by 1000 and rotations by 1,000,000, the same
                    // scaling used for end forces.
                    result[d] = d < 3 ? rForce / KN_TO_N : rForce / 1_000_000.0;
                }
                results[node.Id] = result;
            }
            return results;
        }

        // ══════════════════════════════════════
        //  RIGIDEZ LOCAL
        // ══════════════════════════════════════
        static double[,] ComputeLocalStiffness(StructuralElement el)
        {
            var sec = el.Section;
            var mat = el.Material;
            double L = el.Length;
            double E = mat.E;
            double G = mat.G;
            double A  = sec.Area;
            double Iy = sec.Ix;
            double Iz = sec.Iy;
            double J  = sec.J;

            // Axial and torsion terms act as two-node springs, EA/L and GJ/L.
            double EA_L   = E * A / L;
            double GJ_L   = G * J / L;
            double EIz    = Iy;
            double EIy    = Iz;

            var k = new double[12, 12];
            k[0, 0] = EA_L;  k[0, 6]  = -EA_L;
            k[6, 0] = -EA_L; k[6, 6]  = EA_L;
            k[3, 3] = GJ_L;  k[3, 9]  = -GJ_L;
            k[9, 3] = -GJ_L; k[9, 9]  = GJ_L;

            // The bending terms for translations 2 and 8 and rotations 4 and 10 use E times
            // sec.Ix, taken through the local names Iy and EIz.
            double c1_z = 12.0 * E * EIz / (L * L * L);
            double c2_z = 6.0 * E * EIz / (L * L);
            double c3_z = 4.0 * E * EIz / L;
            double c4_z = 2.0 * E * EIz / L;
            k[2, 2] = c1_z; k[2, 4] = c2_z; k[2, 8] = -c1_z; k[2, 10] = c2_z;
            k[4, 2] = c2_z; k[4, 4] = c3_z; k[4, 8] = -c2_z; k[4, 10] = c4_z;
            k[8, 2] = -c1_z; k[8, 4] = -c2_z; k[8, 8] = c1_z; k[8, 10] = -c2_z;
            k[10, 2] = c2_z; k[10, 4] = c4_z; k[10, 8] = -c2_z; k[10, 10] = c3_z;

            // The bending terms for translations 1 and 7 and rotations 5 and 11 use E times
            // sec.Iy. Their coupling terms carry the opposite sign, matching the fixed-end
            // moments.
            double c1_y = 12.0 * E * EIy / (L * L * L);
            double c2_y = 6.0 * E * EIy / (L * L);
            double c3_y = 4.0 * E * EIy / L;
            double c4_y = 2.0 * E * EIy / L;
            k[1, 1] = c1_y;  k[1, 5]  = -c2_y;  k[1, 7] = -c1_y; k[1, 11] = -c2_y;
            k[5, 1] = -c2_y; k[5, 5]  = c3_y;    k[5, 7] = c2_y;  k[5, 11] = c4_y;
            k[7, 1] = -c1_y; k[7, 5]  = c2_y;    k[7, 7] = c1_y;  k[7, 11] = c2_y;
            k[11, 1] = -c2_y; k[11, 5] = c4_y;   k[11, 7] = c2_y; k[11, 11] = c3_y;

            return k;
        }

        /// <summary>
        /// A diagonal below this is taken as already condensed or without stiffness.
        /// </summary>
        const double EPS_RELEASE = 1e-12;

        static int[] GetReleasedLocalDofs(StructuralElement el)
        {
            if (el.ReleaseI == ReleaseType.Fixed && el.ReleaseJ == ReleaseType.Fixed)
                return Array.Empty<int>();

            var released = new List<int>(6);

            switch (el.ReleaseI)
            {
                case ReleaseType.Hinged:
                    released.Add(4); released.Add(5);
                    break;
                case ReleaseType.Roller:
                    released.Add(3); released.Add(4); released.Add(5);
                    break;
            }
            switch (el.ReleaseJ)
            {
                case ReleaseType.Hinged:
                    released.Add(10); released.Add(11);
                    break;
                case ReleaseType.Roller:
                    released.Add(9); released.Add(10); released.Add(11);
                    break;
            }
            return released.ToArray();
        }

        /// <summary>
        /// Static condensation, one released equation at a time, by Gaussian elimination. Each step
        /// works on the already-reduced k, so later releases see earlier ones removed.
        /// </summary>
        static void CondenseReleases(double[,] k, double[]? r, int[] released)
        {
            for (int m = 0; m < released.Length; m++)
            {
                int ldof = released[m];
                double diag = k[ldof, ldof];
                // A near-zero diagonal is skipped instead of divided by, so a repeated or
                // stiffness-free index is ignored.
                if (Math.Abs(diag) < EPS_RELEASE) continue;
                for (int i = 0; i < 12; i++)
                {
                    if (i == ldof) continue;
                    // Eliminates the coupling: k[i,j] -= k[i,l]·k[l,j]/k[l,l].
                    double f = k[i, ldof] / diag;
                    if (f == 0.0) continue;
                    for (int j = 0; j < 12; j++)
                    {
                        if (j == ldof) continue;
                        k[i, j] -= f * k[ldof, j];
                    }
                    // The same elimination moves the load on the released equation onto the
                    // others.
                    if (r != null) r[i] -= f * r[ldof];
                }
                // Clearing the row and column leaves the released equation with zero stiffness, so
                // it contributes nothing when the element is assembled.
                for (int i = 0; i < 12; i++) { k[ldof, i] = 0.0; k[i, ldof] = 0.0; }
                if (r != null) r[ldof] = 0.0;
            }
        }

        // ══════════════════════════════════════
        //  GEOMETRÍA DE ELEMENTO
        // ══════════════════════════════════════
        /// <summary>
        /// Ejes locales de la barra expresados en el marco global. Fila 0: eje de la barra; filas 1 y 2: ejes transversales.
        /// Columnas: ejes globales X, Y, Z. Es el bloque de rotación 3×3 superior izquierdo de la matriz de transformación.
        ///
        /// Los ejes transversales se calculan como producto vectorial con un eje de referencia global (Z salvo barras casi
        /// verticales, donde se usa Y).
        /// </summary>
        public static double[,] EjesLocales(StructuralElement el)
        {
            // Copies the upper-left 3×3 block of the full transform.
            var T = ComputeTransformMatrix(el);
            var e = new double[3, 3];
            for (int i = 0; i < 3; i++)
                for (int j = 0; j < 3; j++) e[i, j] = T[i, j];
            return e;
        }

        static double[,] ComputeTransformMatrix(StructuralElement el)
        {
            var (dx, dy, dz) = el.DirectionVector();
            var refVec = new double[] { 0, 0, 1 };
            // Near-vertical bars switch the reference to Y, because Z crossed with an almost
            // parallel axis would be nearly zero.
            if (Math.Abs(dz) > 0.999) refVec = new double[] { 0, 1, 0 };
            var ez = Cross(refVec, new[] { dx, dy, dz });
            Normalize(ez);
            var ey = Cross(new[] { dx, dy, dz }, ez);
            var T = new double[12, 12];
            // Example: a bar along X gives row 0 = (1,0,0), row 1 = Z×X = (0,1,0) and row 2 =
            // X×(0,1,0) = (0,0,1).
            var R = new double[,] { { dx, dy, dz }, { ez[0], ez[1], ez[2] }, { ey[0], ey[1], ey[2] } };
            // The same rotation is repeated on the four diagonal blocks: translations and
            // rotations at I, then at J.
            for (int b = 0; b < 4; b++)
                for (int j = 0; j < 3; j++)
                    for (int k = 0; k < 3; k++)
                        T[b * 3 + j, b * 3 + k] = R[j, k];
            return T;
        }

        static double[,] TransformStiffness(double[,] kL, double[,] T)
        {
            var Tt = Transpose(T, 12);
            return Multiply12(Multiply12(Tt, kL), T);
        }

        // ══════════════════════════════════════
        //  UTILIDADES
        // ══════════════════════════════════════
        static int[] GetElementGlobalDOFs(StructuralElement el)
        {
            // Global indices are node Id times six, which must agree with BuildFreeDOFMap.
            int i = el.NodeI.Id * 6;
            int j = el.NodeJ.Id * 6;
            return new[] { i, i + 1, i + 2, i + 3, i + 4, i + 5,
                           j, j + 1, j + 2, j + 3, j + 4, j + 5 };
        }

        static double[] Cross(double[] a, double[] b) => new[] {
            a[1] * b[2] - a[2] * b[1], a[2] * b[0] - a[0] * b[2], a[0] * b[1] - a[1] * b[0] };

        static void Normalize(double[] v)
        {
            double len = Math.Sqrt(v[0] * v[0] + v[1] * v[1] + v[2] * v[2]);
            // A vector shorter than 1e-9 is left unscaled rather than divided by almost zero.
            if (len > 1e-9) { v[0] /= len; v[1] /= len; v[2] /= len; }
        }

        static double[,] Transpose(double[,] m, int n)
        {
            var t = new double[n, n];
            for (int i = 0; i < n; i++)
                for (int j = 0; j < n; j++) t[i, j] = m[j, i];
            return t;
        }

        static double[,] Multiply12(double[,] a, double[,] b)
        {
            var c = new double[12, 12];
            for (int i = 0; i < 12; i++)
                for (int j = 0; j < 12; j++)
                    for (int k = 0; k < 12; k++)
                        c[i, j] += a[i, k] * b[k, j];
            return c;
        }

        /// <summary>
        /// Holds warnings for the caller after AnalyzeCases returns; it is cleared at the start of
        /// each run.
        /// </summary>
        public List<string> Avisos { get; } = new();
        /// <summary>
        /// Set after factorization to name the direct or iterative method and the number of free
        /// equations.
        /// </summary>
        public string MetodoSolucion { get; private set; } = "";
    }
}

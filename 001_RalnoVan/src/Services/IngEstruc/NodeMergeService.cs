/*
 * Collapses nodes drawn separately per floor onto shared level heights and merges those at the
 * same plan position, editing the model in place. Unir first asks DetectarNiveles for one target Z
 * per level and snaps each node to the nearest target within NivelTolMm. It then merges nodes that
 * share a snapped height and lie within PlantaTolMm of each other in plan. Elements are redirected
 * to the surviving node objects, degenerate elements and unreferenced nodes are removed, and node
 * Ids are renumbered from 0.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RalnoVan.Models.IngEstruc;

namespace RalnoVan.Services.IngEstruc
{
    /// <summary>
    /// Une nudos dibujados por planta sobre la misma grilla vertical en un
    /// solo nudo por nivel, sin fusionar nudos de grillas distintas:
    ///  • niveles = grupos de cotas Z a ±700 mm;
    ///  • cada nivel se lleva a su cota más repetida (con preferencia por la
    ///    cota de las vigas);
    ///  • dentro de un nivel, los nudos a ≤300 mm (planta) se funden en uno;
    ///  • los elementos degenerados (NodeI==NodeJ o de longitud menor a 1) se
    ///    eliminan y los nudos huérfanos también; los Id se re-secuencian.
    ///
    /// Tolerancias en mm:
    ///   NIVELTOL = 700 mm   (distancia máxima entre cotas consecutivas
    ///                        del mismo nivel)
    ///   PLANTATOL = 300 mm  (distancia máxima planta-planta para que
    ///                        dos nudos del mismo nivel se consideren
    ///                        la misma grilla y se fusionen)
    /// </summary>
    public static class NodeMergeService
    {
        /// <summary>Tolerancia Z: cotas a menos de 70 cm siguen siendo el mismo piso.</summary>
        public const double NivelTolMm = 700.0;
        /// <summary>Tol. planta — 30 cm cubre la imprecisión de dibujo típica.</summary>
        public const double PlantaTolMm = 300.0;

        public sealed class Resultado
        {
            /// <summary>
            /// Counts every node removed in the orphan pass, which covers nodes merged away and any
            /// node that already had no element.
            /// </summary>
            public int NudosFusionados;        // cuántos nudos se eliminaron
            public int ElementosDegenerados;   // cuántos elementos degenerados se eliminaron
            public int Niveles;                // cuántos niveles se detectaron
        }

        /// <summary>
        /// Une nudos por nivel (misma grilla vertical) y re-secuencia los IDs.
        /// Elimina elementos degenerados y nudos huérfanos. Devuelve telemetría.
        /// </summary>
        /// <remarks>
        /// Muta el modelo in-place.
        /// </remarks>
        public static Resultado Unir(StructuralModel model)
        {
            var r = new Resultado();
            // Returning here also protects DetectarNiveles, which reads the first sorted Z without
            // checking for an empty list.
            if (model.Nodes.Count == 0) return r;

            // Levels come back in ascending Z, because the groups are built over sorted heights.
            var niveles = DetectarNiveles(model);
            r.Niveles = niveles.Count;

            // (1) Alinear cada nudo a la cota de su nivel
            foreach (var n in model.Nodes)
            {
                double zTarget = niveles[0];
                double zDist = Math.Abs(n.Z - zTarget);
                foreach (var lv in niveles)
                {
                    double d = Math.Abs(n.Z - lv);
                    if (d < zDist) { zDist = d; zTarget = lv; }
                }
                // A node farther than the tolerance from every level keeps its Z. Example: heights
                // 0, 600, 1200 and 1800 chain into one group whose target is 1800, so the node at
                // 1200 snaps but the nodes at 0 and 600 do not move.
                if (zDist <= NivelTolMm) n.Z = zTarget;
            }

            // (2) Fusionar nudos en planta: dentro de cada cota, los nudos a
            //     menos de PlantaTolMm del primero ya retenido se funden en él.
            //     El mapa es por REFERENCIA (no por Id). El umbral va sobre la
            //     distancia al CUADRADO.
            var nodeMap = new Dictionary<StructuralNode, StructuralNode>();
            // Snapped nodes share the exact target value and so land in one group. Rounding to
            // three decimals only absorbs tiny differences among heights that were not snapped.
            var level_groups = model.Nodes
                .GroupBy(n => Math.Round(n.Z, 3))
                .ToList();

            foreach (var grp in level_groups)
            {
                var nodos_nivel = grp.ToList();
                var usados = new List<StructuralNode>();
                // Merging is greedy in list order, and each node is compared only with retained
                // nodes, so merges do not cascade. Example: X = 0, 250 and 500 on one Y: 250
                // merges into 0, but 500 is 500 away from 0 and is retained.
                foreach (var node in nodos_nivel)
                {
                    StructuralNode match = null;
                    foreach (var u in usados)
                    {
                        double dx = node.X - u.X, dy = node.Y - u.Y;
                        // Comparing squared distance against 300² = 90000 avoids a square root.
                        if (dx * dx + dy * dy <= PlantaTolMm * PlantaTolMm)
                        {
                            match = u;
                            break;
                        }
                    }
                    if (match == null)
                    {
                        usados.Add(node);
                        // Retained nodes map to themselves, so every node in model.Nodes has an
                        // entry in the map.
                        nodeMap[node] = node;
                    }
                    else
                    {
                        nodeMap[node] = match;
                    }
                }
            }

            // (3) Reasignar los nudos de los elementos a los nudos fusionados
            foreach (var el in model.Elements)
            {
                // Element end nodes that are not in model.Nodes have no entry and are left
                // unchanged.
                if (nodeMap.TryGetValue(el.NodeI, out var ni)) el.NodeI = ni;
                if (nodeMap.TryGetValue(el.NodeJ, out var nj)) el.NodeJ = nj;
            }

            // (4) Eliminar elementos degenerados (NodeI == NodeJ tras fusión o longitud < 1)
            int antesEl = model.Elements.Count;
            // When both ends of an element merged into the same node, it becomes zero-length,
            // which is why removal comes after remapping.
            model.Elements.RemoveAll(el => ReferenceEquals(el.NodeI, el.NodeJ) || el.Length < 1.0);
            r.ElementosDegenerados = antesEl - model.Elements.Count;

            // (5) Eliminar nudos huérfanos (sin elementos)
            var usadosFinal = new HashSet<StructuralNode>();
            foreach (var el in model.Elements)
            {
                usadosFinal.Add(el.NodeI);
                usadosFinal.Add(el.NodeJ);
            }
            int antesNodos = model.Nodes.Count;
            // Nodes merged into another are no longer referenced by any element and are removed
            // here; this is the only place merged nodes leave the list.
            model.Nodes.RemoveAll(n => !usadosFinal.Contains(n));

            // (6) Re-secuenciar Ids de nudos
            for (int i = 0; i < model.Nodes.Count; i++)
                model.Nodes[i].Id = i;

            r.NudosFusionados = antesNodos - model.Nodes.Count;
            return r;
        }

        /// <summary>
        /// Detecta los niveles como grupos de cotas Z con tolerancia
        /// +/-NIVELTOL, y asigna a cada grupo su cota más repetida.
        /// </summary>
        /// <remarks>
        /// Se prefiere la cota de las VIGAS (elementos Beam) de cada nivel; si el
        /// grupo no tiene ninguna, se usan todas sus cotas. En caso de empate gana
        /// la cota más alta.
        /// </remarks>
        static List<double> DetectarNiveles(StructuralModel model)
        {
            // Beam end heights are read before any snapping and rounded to one decimal, matching
            // the rounding used when choosing targets.
            var cotaDeViga = new HashSet<double>(
                model.Elements
                    .Where(e => e.Type == ElementType.Beam)
                    .SelectMany(e => new[] { Math.Round(e.NodeI.Z, 1), Math.Round(e.NodeJ.Z, 1) }));

            var sortedZ = model.Nodes.Select(n => n.Z).OrderBy(z => z).ToList();
            var grupos = new List<List<double>>();
            var current = new List<double> { sortedZ[0] };
            for (int i = 1; i < sortedZ.Count; i++)
            {
                // Each height is compared with the previous member, not the first, so a run of
                // small steps can make one group span far more than 700 mm.
                if (sortedZ[i] - current[current.Count - 1] <= NivelTolMm)
                    current.Add(sortedZ[i]);
                else { grupos.Add(current); current = new List<double> { sortedZ[i] }; }
            }
            grupos.Add(current);

            var levels = new List<double>();
            foreach (var g in grupos)
            {
                // When the group contains any beam heights, only those vote; otherwise every node
                // height in the group votes.
                var delNivel = g.Where(z => cotaDeViga.Contains(Math.Round(z, 1))).ToList();
                var candidatos = delNivel.Count > 0 ? delNivel : g;
                // The most frequent rounded height wins, and ties go to the higher one. Example:
                // beams at 3000 with nodes at 2995, 3000, 3000 and 3010 give 3000; without beams,
                // 2990 and 3010 alone tie and give 3010.
                double target = candidatos
                    .GroupBy(z => Math.Round(z, 1))
                    .OrderByDescending(x => x.Count())
                    .ThenByDescending(x => x.Key)
                    .First().Key;
                levels.Add(target);
            }
            return levels;
        }
    }
}

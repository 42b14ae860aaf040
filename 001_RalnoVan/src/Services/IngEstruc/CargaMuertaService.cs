/*
 * Spreads the dead weight of slab and wall areas evenly over the beams of the nearest story and
 * writes the result as distributed loads in the dead load case. ApplyToModel finds or creates that
 * case and removes its previous distributed loads. It then groups beams by story elevation, sums
 * each story's area weight, and divides that weight by the story's total beam length, so every
 * beam on a story receives the same kN/m. Areas that find no story with beams are only counted in
 * the returned Reparto.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RalnoVan.Models.IngEstruc;

namespace RalnoVan.Services.IngEstruc
{
    /// <summary>
    /// Reparte el peso de losas y muros (áreas de carga) sobre las vigas del piso que les corresponde,
    /// como carga uniforme en GLOBAL Z dentro del caso de carga muerta.
    ///
    /// Alcance deliberado:
    ///  - REPARTO UNIDIRECCIONAL: cada área reparte a todas las vigas de su piso cuya cota coincide
    ///    (±<see cref="TolPisoMm"/>). No se calcula la separación entre vigas ni se reparte en dos direcciones:
    ///    es una hipótesis conservadora y simple donde el ángulo de las vigas no define la cooperación.
    ///  - Cada área se asigna al piso de cota más cercana.
    ///  - El peso propio de las vigas NO se suma aquí.
    /// </summary>
    public static class CargaMuertaService
    {
        /// <summary>Tolerancia de cota (mm) para considerar que una viga pertenece a un piso.</summary>
        private const double TolPisoMm = 300.0;

        /// <summary>
        /// Summary of one run, with weights in kN; AreasSinPiso and PesoSinPisoKN hold the areas
        /// whose weight was not applied.
        /// </summary>
        public sealed class Reparto
        {
            public int VigasCargadas { get; set; }
            public double PesoLosasKN { get; set; }
            public double PesoMurosKN { get; set; }
            public int AreasSinPiso { get; set; }
            public double PesoSinPisoKN { get; set; }
        }

        /// <summary>
        /// Reemplaza la carga muerta uniforme: borra las cargas repartidas previas del caso Muerta
        /// y aplica el reparto de todas las áreas. Devuelve el resumen.
        /// </summary>
        public static Reparto ApplyToModel(StructuralModel model)
        {
            var res = new Reparto();
            if (model == null) return res;

            var dead = model.LoadCases.FirstOrDefault(c => c.Type == LoadCaseType.Dead);
            if (dead == null)
            {
                // Created only when no Dead case exists, so later runs reuse it.
                dead = LoadCase.DeadLoad();
                model.LoadCases.Add(dead);
            }

            // Quitar las cargas repartidas anteriormente: el caso Muerta se recalcula desde las áreas.
            model.DistLoads.RemoveAll(d => d.CaseId == dead.Id);
            // With no areas the earlier dead distributed loads are removed and nothing is added.
            if (model.Areas == null || model.Areas.Count == 0) return res;

            var pisos = SeismicService.DetectStories(model);
            // This return comes after the old loads were removed, so the dead case is left with no
            // distributed loads.
            if (pisos.Count == 0)
            {
                foreach (var a in model.Areas.Where(a => a.PesoKN > 0)) { res.AreasSinPiso++; res.PesoSinPisoKN += a.PesoKN; }
                return res;
            }

            // Vigas agrupadas por cota de piso.
            var vigasPorPiso = new Dictionary<int, List<StructuralElement>>();
            // A beam belongs to a story when its midpoint elevation is within 300 mm of the story
            // level; stories closer than 600 mm can share a beam, which is then loaded by each of
            // them.
            foreach (var p in pisos)
                vigasPorPiso[p.Index] = model.Elements
                    .Where(e => e.Type == ElementType.Beam && Math.Abs((e.NodeI.Z + e.NodeJ.Z) / 2.0 - p.Zmm) <= TolPisoMm)
                    .ToList();

            // Peso total (kN) que cada área entrega a su piso.
            var pesoPorPiso = new Dictionary<int, double>();
            foreach (var a in model.Areas)
            {
                // Areas with zero or negative weight are skipped and counted nowhere.
                if (a.PesoKN <= 0) continue;
                var piso = MasCercano(pisos, a.Zmm);
                if (piso == null || !vigasPorPiso.TryGetValue(piso.Index, out var vigas) || vigas.Count == 0)
                {
                    res.AreasSinPiso++;
                    res.PesoSinPisoKN += a.PesoKN;
                    continue;
                }
                // Adds the area's weight to its story's total; slabs and walls on the same story
                // are summed together.
                pesoPorPiso[piso.Index] = (pesoPorPiso.TryGetValue(piso.Index, out var acum) ? acum : 0.0) + a.PesoKN;
                // Counted as applied here even if the story's beam length later proves too short
                // to load.
                if (a.Tipo == TipoDeArea.Losa) res.PesoLosasKN += a.PesoKN; else res.PesoMurosKN += a.PesoKN;
            }

            // Reparto uniforme por longitud de viga en su piso.
            foreach (var kv in pesoPorPiso)
            {
                var vigas = vigasPorPiso[kv.Key];
                // Beam Length is in mm and is converted to m here.
                double longitudTotalM = vigas.Sum(b => b.Length) / 1000.0;
                if (longitudTotalM < 1e-6) continue;
                // Example: 120 kN over beams totalling 24000 mm gives 120 / 24 = 5 kN/m on each of
                // those beams.
                double qKn = kv.Value / longitudTotalM;       // kN/m uniformes en todo el claro
                foreach (var b in vigas)
                {
                    // The load is stored as a negative value, pointing along −Z, with equal start
                    // and end values so it is uniform.
                    model.DistLoads.Add(new DistributedLoad
                    {
                        ElementId = b.Id,
                        CaseId = dead.Id,
                        Direction = LoadDirection.GlobalZ,
                        WStart = -qKn,
                        WEnd = -qKn,
                    });
                    res.VigasCargadas++;
                }
            }
            return res;
        }

        private static StoryInfo MasCercano(IReadOnlyList<StoryInfo> pisos, double zMm)
        {
            StoryInfo best = null;
            double mejor = double.MaxValue;
            foreach (var p in pisos)
            {
                double d = Math.Abs(p.Zmm - zMm);
                // The strict less-than keeps the first story when two are equally close; an empty
                // list returns null.
                if (d < mejor) { mejor = d; best = p; }
            }
            return best;
        }
    }
}

/*
 * Builds an editable per-level table of live-load intensity and plan area from the model geometry,
 * then writes it back as uniform downward distributed loads on beams. Both methods detect levels
 * with SeismicService.DetectStories and take beams whose midpoint lies within 300 mm of a level.
 * Rows are matched to levels by StoryIndex, so the levels must be the same when the table is
 * applied as when it was built. Applying the table replaces every distributed load in the live
 * case.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RalnoVan.Models.IngEstruc;

namespace RalnoVan.Services.IngEstruc
{
    /// <summary>Fila de la tabla de sobrecarga por nivel (Q en kN/m²).</summary>
    public sealed class LiveLoadStory
    {
        public int    StoryIndex   { get; set; }
        public double HeightM      { get; set; }
        public double Q_kNm2       { get; set; } = 2.0;
        public double AreaM2       { get; set; }          // área útil del cajón de planta
        /// <summary>
        /// For example, Q = 2 over 150 m² gives a level total of 300 kN.
        /// </summary>
        public double TotalKN      => Q_kNm2 * AreaM2;    // total del nivel
        /// <summary>
        /// ApplyToModel works out the beam length again and does not read this value.
        /// </summary>
        public double BeamLengthM  { get; set; }          // longitud total de vigas sobre las que se reparte
    }

    /// <summary>
    /// Sobrecarga viva por nivel: tablero editable (Q, área) → aplicación como carga distribuida
    /// sobre TODAS las vigas del nivel (reparto por longitud), carga viva uniforme por normativa.
    /// </summary>
    public static class LiveLoadService
    {
        /// <summary>Tabla inicial desde la geometría: pisos = cotas con vigas. Azotea = 1 kN/m² (techo sin acceso), resto 2.</summary>
        public static List<LiveLoadStory> BuildStoryTable(StructuralModel model)
        {
            var stories = SeismicService.DetectStories(model);
            var table = new List<LiveLoadStory>();
            foreach (var s in stories)
            {
                var beams = model.Elements.Where(e => e.Type == ElementType.Beam &&
                    Math.Abs((e.NodeI.Z + e.NodeJ.Z) / 2.0 - s.Zmm) <= 300).ToList();
                // Levels without beams get no row, so StoryIndex values can have gaps.
                if (beams.Count == 0) continue;
                var nodosNivel = model.Nodes.Where(n => Math.Abs(n.Z - s.Zmm) <= 300).ToList();
                double area = 0;
                // Area is the bounding rectangle of the level's nodes in m². With fewer than three
                // nodes it stays 0, and ApplyToModel then skips the row.
                if (nodosNivel.Count >= 3)
                {
                    double lx = (nodosNivel.Max(n => n.X) - nodosNivel.Min(n => n.X)) / 1000.0;
                    double ly = (nodosNivel.Max(n => n.Y) - nodosNivel.Min(n => n.Y)) / 1000.0;
                    area = Math.Max(lx * ly, 0);
                }
                // Only the highest detected level gets 1.0; if that level has no beams, every row
                // keeps 2.0.
                table.Add(new LiveLoadStory
                {
                    StoryIndex  = s.Index,
                    HeightM     = s.HeightM,
                    Q_kNm2      = s == stories[stories.Count - 1] ? 1.0 : 2.0,
                    AreaM2      = Math.Round(area, 1),
                    BeamLengthM = Math.Round(beams.Sum(b => b.Length) / 1000.0, 1),
                });
            }
            return table;
        }

        /// <summary>
        /// Aplica la tabla al modelo: caso L + carga distribuida en cada viga del nivel,
        /// intensidad = Q·Área / ΣLongitudesVigas.
        /// </summary>
        public static int ApplyToModel(StructuralModel model, IEnumerable<LiveLoadStory> table)
        {
            var live = model.LoadCases.FirstOrDefault(c => c.Type == LoadCaseType.Live);
            // The live case is created if the model has none.
            if (live == null) { live = LoadCase.LiveLoad(); model.LoadCases.Add(live); }

            // This clears every distributed load in the live case, including loads that no table
            // row produced.
            model.DistLoads.RemoveAll(d => d.CaseId == live.Id);
            var stories = SeismicService.DetectStories(model);
            int n = 0;
            foreach (var row in table.Where(t => t.Q_kNm2 > 0 && t.AreaM2 > 0))
            {
                var story = stories.FirstOrDefault(s => s.Index == row.StoryIndex);
                if (story == null) continue;
                var beams = model.Elements.Where(e => e.Type == ElementType.Beam &&
                    Math.Abs((e.NodeI.Z + e.NodeJ.Z) / 2.0 - story.Zmm) <= 300).ToList();
                double sumL = beams.Sum(b => b.Length) / 1000.0;
                if (sumL < 1e-6) continue;
                // For example, Q = 2 over 150 m² with 60 m of beams gives 5 kN/m on each beam,
                // which restores the 300 kN level total.
                double w = row.Q_kNm2 * row.AreaM2 / sumL;          // kN/m
                foreach (var b in beams)
                {
                    model.DistLoads.Add(new DistributedLoad
                    {
                        ElementId = b.Id, CaseId = live.Id,
                        Direction = LoadDirection.GlobalZ, WStart = -w, WEnd = -w,
                    });
                    n++;
                }
            }
            // Returns the number of beam loads added.
            return n;
        }
    }
}

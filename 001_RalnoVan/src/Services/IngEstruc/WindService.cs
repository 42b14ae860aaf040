/*
 * Turns a loaded structural model into wind forces for each story, and then into nodal point
 * loads. ComputeStaticWind reads story levels from SeismicService.DetectStories and derives each
 * story's tributary height, design speed, pressure and forces in X and Y. It returns these in a
 * WindResult with warnings and totals, without changing the model. ApplyToModel takes that result,
 * finds or creates the two wind load cases, clears their earlier point loads and spreads each
 * story force over its nodes by weight.
 */
using System;
using System.Linq;
using RalnoVan.Models.IngEstruc;

namespace RalnoVan.Services.IngEstruc
{
    /// <summary>
    /// Viento estático según la Norma E.020 — Edificaciones Convencionales.
    ///
    ///   Vh  = V · (h / 10)^0.22        (velocidad de diseño)
    ///   Ph  = 0.005 · C · Vh²          (presión dinámica)
    ///   Fh  = Ph · A · h               (fuerza por piso)
    ///
    /// Convierte la presión a kN/m² multiplicando por g/1000  (g = 9.80665).
    /// V debe ser el valor de diseño (≥ 75 km/h).
    /// </summary>
    public static class WindService
    {
        const double KgfM2AKNm2 = 0.00980665;

        /// <summary>
        /// Calcula las fuerzas de viento por piso a partir de la geometría
        /// del modelo cargado y los parámetros E.020.
        /// </summary>
        public static WindResult ComputeStaticWind(StructuralModel model, WindParams p)
        {
            // The inputs are copied first so that even the early returns below report V and C.
            var r = new WindResult
            {
                V10 = p.V10,
                CTotal = p.CTotal,
            };

            // An empty model returns at once with only a warning and no stories.
            if (model.NodeCount == 0 || model.ElementCount == 0)
            {
                r.Warnings.Add("Modelo vacío — importe la estructura primero.");
                return r;
            }

            // A speed below the minimum only adds a warning; the calculation still runs with the
            // given V.
            if (p.V10 < 75.0)
                r.Warnings.Add(string.Format(
                    "V = {0:F0} km/h es menor que el mínimo de 75 km/h de la E.020 para la velocidad de diseño.",
                    p.V10));

            var stories = SeismicService.DetectStories(model);
            if (stories.Count == 0)
            {
                r.Warnings.Add("No se detectaron pisos sobre la base.");
                return r;
            }

            // The lowest node elevation is the bottom edge of the first story's tributary band.
            double baseZ = model.Nodes.Min(n => n.Z);

            // Ancho expuesto: si no se indica en los parámetros se
            // estima desde la geometría — proyección en planta como proxy.
            double anchoX = p.AnchoXm > 0
                ? p.AnchoXm
                : (model.Nodes.Max(n => n.X) - model.Nodes.Min(n => n.X)) / 1000.0;
            // A width of zero or less in the parameters falls back to the plan extent of all
            // nodes, with coordinates in millimetres divided by 1000 to give metres.
            double anchoY = p.AnchoYm > 0
                ? p.AnchoYm
                : (model.Nodes.Max(n => n.Y) - model.Nodes.Min(n => n.Y)) / 1000.0;

            r.AnchoXm = anchoX;
            r.AnchoYm = anchoY;

            // Alturas tributarias: mitad de cada altura adyacente
            var ordered = stories.OrderBy(s => s.Zmm).ToList();
            for (int i = 0; i < ordered.Count; i++)
            {
                var s = ordered[i];
                double zBajo = i == 0 ? baseZ : ordered[i - 1].Zmm;
                double zAlto = i == ordered.Count - 1 ? s.Zmm : ordered[i + 1].Zmm;

                // Each story takes half the gap below and half the gap above, and the top story
                // has no gap above. With a base at 0 and levels at 3000, 6000 and 9000 mm, the
                // bands are 3.0, 3.0 and 1.5 m.
                double hTrib = ((s.Zmm - zBajo) / 2.0 + (zAlto - s.Zmm) / 2.0) / 1000.0;
                // The band is zero when the levels below and above coincide, for example a single
                // story at the base elevation.
                if (hTrib <= 0) hTrib = s.HeightM;    // fallback

                // Altura h del piso, con un mínimo de 0.1 m.
                double hPiso = Math.Max(s.HeightM, 0.1);

                // Vh
                double vh = p.V10 * Math.Pow(hPiso / 10.0, 0.22);

                // Ph (kgf/m²) → kN/m²
                double phKgfM2 = 0.005 * p.CTotal * vh * vh;
                // With V = 75 km/h, h = 10 m and C = 1.0: Vh = 75, Ph = 0.005·75² = 28.125 kgf/m²,
                // which is about 0.276 kN/m².
                double phKNM2 = phKgfM2 * KgfM2AKNm2;

                // The X force uses the Y width because wind along X acts on the face that spans
                // the Y extent, and the Y force uses the X width in the same way.
                var ws = new WindStory
                {
                    Index = s.Index,
                    Zmm = s.Zmm,
                    AlturaM = hPiso,
                    AlturaTributariaM = hTrib,
                    VhKmh = vh,
                    PhKNm2 = phKNM2,

                    // Fuerza por piso en dos direcciones:
                    FuerzaXkN = phKNM2 * anchoY * hTrib,
                    FuerzaYkN = phKNM2 * anchoX * hTrib,
                };

                // The story's node weights are copied into the wind story; later they set each
                // node's share of the force.
                foreach (var kv in s.PesoPorNodo)
                    ws.PesoPorNodo[kv.Key] = kv.Value;

                // With no weights and no valid CM node the map stays empty, and ApplyToModel then
                // skips this story.
                if (ws.PesoPorNodo.Count == 0 && s.CmNodeId >= 0)
                    ws.PesoPorNodo[s.CmNodeId] = 1.0;  // sin pesos — toda la carga al CM

                r.Stories.Add(ws);
            }

            r.VxTotalkN = r.Stories.Sum(s => s.FuerzaXkN);
            r.VyTotalkN = r.Stories.Sum(s => s.FuerzaYkN);

            r.Summary = string.Format(
                "E.020: V = {0:F0} km/h · C = {1:F1} · " +
                "cortante de viento Vx = {2:F1} kN · Vy = {3:F1} kN · " +
                "{4} piso(s)",
                p.V10, p.CTotal, r.VxTotalkN, r.VyTotalkN, r.Stories.Count);

            return r;
        }

        /// <summary>
        /// Aplica las fuerzas de viento al modelo como cargas puntuales
        /// distribuidas proporcionalmente a los nodos de cada piso.
        /// </summary>
        public static void ApplyToModel(StructuralModel model, WindResult result)
        {
            // Wx is resolved before Wy, so a newly created Wx is already counted when the Wy id is
            // chosen.
            var wx = ObtenerCaso(model, "Viento X", "Wx", 6);
            var wy = ObtenerCaso(model, "Viento Y", "Wy", 7);

            // Old wind loads are removed first, so applying the result again replaces the loads
            // instead of adding to them.
            model.PointLoads.RemoveAll(pl =>
                pl.CaseId == wx.Id || pl.CaseId == wy.Id);

            foreach (var story in result.Stories)
            {
                double sumPeso = story.PesoPorNodo.Values.Sum();
                // A story whose weights sum to zero or less gets no loads, which also avoids
                // dividing by zero.
                if (sumPeso <= 1e-9) continue;

                foreach (var kv in story.PesoPorNodo)
                {
                    // Each node's share is its weight over the story total. Weights of 2 and 1
                    // split a 30 kN force into 20 and 10 kN.
                    double frac = kv.Value / sumPeso;
                    double fx = story.FuerzaXkN * frac;
                    double fy = story.FuerzaYkN * frac;

                    // Only positive components above the tolerance become loads.
                    if (fx > 1e-9)
                        model.PointLoads.Add(new PointLoad
                        {
                            NodeId = kv.Key,
                            CaseId = wx.Id,
                            Direction = LoadDirection.GlobalX,
                            Value = fx,
                        });

                    if (fy > 1e-9)
                        model.PointLoads.Add(new PointLoad
                        {
                            NodeId = kv.Key,
                            CaseId = wy.Id,
                            Direction = LoadDirection.GlobalY,
                            Value = fy,
                        });
                }
            }
        }

        static LoadCase ObtenerCaso(StructuralModel model, string nombre,
            string simbolo, int idPorDefecto)
        {
            // An existing wind case is reused when its symbol matches, ignoring case.
            var ex = model.LoadCases.FirstOrDefault(c =>
                c.Type == LoadCaseType.Wind
                && c.Symbol.Equals(simbolo, StringComparison.OrdinalIgnoreCase));
            if (ex != null) return ex;

            // The new id is never below the default and is always above every existing id. With
            // ids 1 to 8 present, Wx gets max(6, 9) = 9.
            int nuevoId = model.LoadCases.Count > 0
                ? Math.Max(idPorDefecto, model.LoadCases.Max(c => c.Id) + 1)
                : idPorDefecto;

            var nuevo = new LoadCase
            {
                Id = nuevoId,
                Name = nombre,
                Type = LoadCaseType.Wind,
                Symbol = simbolo,
            };
            // The new case is added to the model, so the next lookup or id calculation sees it.
            model.LoadCases.Add(nuevo);
            return nuevo;
        }
    }
}

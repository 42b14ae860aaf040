/*
 * Checks storey drift for the two seismic directions. DesdeModelo finds the Sx and Sy seismic load
 * cases and groups nodes into levels. It pairs each node with the nearest node on the level below
 * and turns their displacement difference into elastic storey offsets. Calcular keeps the worst
 * pair of each storey, amplifies it by the factor derived from R and regularity, and compares the
 * drift with the limit for the predominant column material. Model coordinates and displacements
 * are read in millimetres and converted to metres.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RalnoVan.Models.IngEstruc;

namespace RalnoVan.Services.IngEstruc
{
    /// <summary>Desplazamiento relativo elástico de un piso en una dirección.
    /// Valores en metros y en valor absoluto.</summary>
    public readonly record struct EntrepisoElastico(int Piso, string Elemento, double AlturaM, double DeltaElasticoM);

    /// <summary>Resultado de la verificación de un entrepiso.</summary>
    /// <remarks>NTP E.030-2018, Art. 31: deriva = 0.75 · R · Δe / h.</remarks>
    public sealed class DerivaEntrepiso
    {
        public int    Piso             { get; set; }
        public string Elemento         { get; set; } = "";
        public double AlturaM          { get; set; }
        public double DeltaElasticoM   { get; set; }
        public double DeltaInelasticoM { get; set; }
        public double Deriva           { get; set; }
        public double Limite           { get; set; }
        /// <summary>
        /// The 1e-12 tolerance keeps a drift that equals the limit, apart from floating-point
        /// rounding, counted as complying.
        /// </summary>
        public bool   Cumple           => Deriva <= Limite + 1e-12;
        /// <summary>
        /// Share of the limit used: a drift of 0.0056 against 0.007 gives 0.8. It returns 0 when
        /// the limit is not positive, which avoids a division by zero.
        /// </summary>
        public double Ratio            => Limite > 0 ? Deriva / Limite : 0;
    }

    /// <summary>Verificación de derivas de una dirección de sismo.</summary>
    public sealed class ResultadoDerivas
    {
        public string Direccion { get; set; } = "";
        public double Limite    { get; set; }
        public double Factor    { get; set; }
        public bool   EsRegular { get; set; }
        /// <summary>
        /// All returns true on an empty list, so a direction that yields no storeys reports
        /// compliance.
        /// </summary>
        public bool   Cumple    => Entrepisos.All(e => e.Cumple);

        /// <summary>Entrepiso con mayor consumo del límite.</summary>
        public DerivaEntrepiso? Critico => Entrepisos.OrderByDescending(e => e.Ratio).FirstOrDefault();
        /// <summary>
        /// Calcular fills this list in ascending storey order, one entry per storey.
        /// </summary>
        public List<DerivaEntrepiso> Entrepisos { get; } = new();
        public string Norma => "E.030 (2018), Art. 31 y Tabla N°11";
    }

    /// <summary>
    /// Deriva de entrepiso a partir de los resultados del análisis sísmico.
    ///
    /// <para>Por cada nivel se toman —en la planta de ese nivel y en la de debajo—
    /// los pares de nodos de una misma columna (los situados sobre la misma posición
    /// en planta) y se calcula su desplazamiento lateral relativo elástico Δe en la
    /// dirección del sismo. Los pares del entrepiso se amplifican por 0.75·R
    /// (0.85·R si la estructura es irregular):</para>
    /// <code>Δ = 0.75 · R · Δe,    deriva = Δ / hₑ</code>
    /// <para>Con <c>R ≤ 0</c> no se amplifica (factor 1). El límite es el de la
    /// Tabla N°11 según el material predominante del sistema estructural.</para>
    /// </summary>
    public static class VerificacionDerivas
    {
        /// <summary>Tolerancia vertical (mm) para asignar un nodo a un nivel.</summary>
        private const double TolNivelMm = 300;

        /// <summary>Tolerancia en planta (mm) para emparejar columnas de dos niveles.</summary>
        private const double TolPlantaMm = 100;

        /// <summary>Límite de deriva de la Tabla N°11 según el material predominante.</summary>
        public static double LimitePara(MaterialPredominante material) => material switch
        {
            MaterialPredominante.ConcretoArmado => 0.007,
            MaterialPredominante.Acero          => 0.010,
            MaterialPredominante.Albanileria    => 0.005,
            MaterialPredominante.Madera         => 0.010,
            _                                   => 0.007
        };

        /// <summary>Factor de amplificación del desplazamiento elástico.</summary>
        /// <remarks>R &gt; 0: 0.75·R (regular) o 0.85·R (irregular) — Art. 31.2.
        /// R ≤ 0: sin amplificación (factor 1).</remarks>
        public static double FactorAmplificacion(double r, bool esRegular) =>
            r <= 0 ? 1.0 : (esRegular ? 0.75 : 0.85) * r;

        /// <summary>Calcula la deriva de entrepisos a partir de desplazamientos
        /// elásticos ya obtenidos.</summary>
        public static ResultadoDerivas Calcular(
            IEnumerable<EntrepisoElastico> entrepisos, string direccion,
            double r, bool esRegular,
            MaterialPredominante material = MaterialPredominante.ConcretoArmado)
        {
            // Worked values: concrete gives a limit of 0.007; R = 8 gives a factor of 6 when
            // regular and 6.8 when irregular.
            double limite = LimitePara(material);
            double alfa   = FactorAmplificacion(r, esRegular);

            var res = new ResultadoDerivas
            {
                Direccion = direccion,
                Limite    = limite,
                Factor    = alfa,
                EsRegular = esRegular,
            };

            // Null input is treated as empty. Pairs with height at or below 1e-9 m are dropped so
            // the drift division never divides by zero. The rest are grouped by storey and
            // processed from the lowest storey up.
            foreach (var grupo in (entrepisos ?? Enumerable.Empty<EntrepisoElastico>())
                     .Where(e => e.AlturaM > 1e-9)
                     .GroupBy(e => e.Piso)
                     .OrderBy(g => g.Key))
            {
                // El entrepiso se verifica con su columna MÁS deformada.
                var c   = grupo.OrderByDescending(
                    e => Math.Abs(e.DeltaElasticoM) / e.AlturaM).First();
                // Example: Δe = 0.004 m with factor 6 gives Δ = 0.024 m. Over h = 3 m that is a
                // drift of 0.008, which exceeds the concrete limit of 0.007 (ratio about 1.14).
                double d = Math.Abs(c.DeltaElasticoM) * alfa;   // Δ = 0.75·R·Δe
                res.Entrepisos.Add(new DerivaEntrepiso
                {
                    Piso             = grupo.Key,
                    Elemento         = c.Elemento,
                    AlturaM          = c.AlturaM,
                    DeltaElasticoM   = Math.Abs(c.DeltaElasticoM),
                    DeltaInelasticoM = d,
                    Deriva           = d / c.AlturaM,
                    Limite           = limite,
                });
            }
            return res;
        }

        /// <summary>Verificación de derivas de las dos direcciones de sismo calculadas.
        /// Devuelve una entrada por cada dirección con resultados.</summary>
        public static IReadOnlyList<ResultadoDerivas> DesdeModelo(StructuralModel model)
        {
            var sismo = model.LastSeismic;
            // Returns an empty list when there is no seismic analysis, R is not positive or the
            // model has no nodes. This check comes before Niveles, whose Min over the nodes needs
            // at least one node.
            if (sismo is null || sismo.R <= 0 || model.NodeCount == 0)
                return Array.Empty<ResultadoDerivas>();

            // The structure counts as regular only when both Ia and Ip equal 1 within 1e-9. Any
            // other value selects the 0.85 factor.
            bool esRegular = Math.Abs(sismo.Ia - 1.0) < 1e-9 && Math.Abs(sismo.Ip - 1.0) < 1e-9;
            var material   = Predominante(model);
            var niveles    = Niveles(model);

            var resultado = new List<ResultadoDerivas>();
            // The axis index picks the X (0) or Y (1) component from each node's displacement
            // array.
            foreach (var (simbolo, eje) in new[] { ("Sx", 0), ("Sy", 1) })
            {
                var lc = model.LoadCases.FirstOrDefault(c =>
                    c.Type == LoadCaseType.Seismic &&
                    c.Symbol.Equals(simbolo, StringComparison.OrdinalIgnoreCase));
                // A direction with no matching seismic case, or with no stored results, is
                // skipped, so the list can hold zero, one or two entries.
                if (lc is null || !model.ResultsByCase.TryGetValue(lc.Id, out var rs)) continue;

                resultado.Add(Calcular(Entrepisos(model, niveles, rs, eje),
                    eje == 0 ? "X" : "Y", sismo.R, esRegular, material));
            }
            return resultado;
        }

        /// <summary>Nodos agrupados por nivel: 0 = base (el más bajo), 1..n = pisos
        /// de <see cref="SeismicService.DetectStories"/>.</summary>
        private static List<List<StructuralNode>> Niveles(StructuralModel model)
        {
            // Level 0 holds every node less than 300 mm above the lowest node. Each detected
            // storey then takes the nodes within 300 mm of its elevation, so a node can fall into
            // two levels that lie close together.
            double baseZ = model.Nodes.Min(n => n.Z);
            var niveles  = new List<List<StructuralNode>>
            {
                model.Nodes.Where(n => n.Z - baseZ < TolNivelMm).ToList(),
            };
            foreach (var piso in SeismicService.DetectStories(model))
                niveles.Add(model.Nodes.Where(n => Math.Abs(n.Z - piso.Zmm) <= TolNivelMm).ToList());
            return niveles;
        }

        /// <summary>Un <see cref="EntrepisoElastico"/> por par de nodos de una columna,
        /// uno arriba y uno abajo en el mismo lugar en planta — desplazamientos
        /// tomados de los resultados del caso de sismo.</summary>
        private static IEnumerable<EntrepisoElastico> Entrepisos(
            StructuralModel model, List<List<StructuralNode>> niveles,
            CaseResults resultados, int eje)
        {
            // Starts at 1 because each level is paired with the one directly below it; the base
            // level only serves as the bottom end.
            for (int piso = 1; piso < niveles.Count; piso++)
            {
                foreach (var arriba in niveles[piso])
                {
                    // El nodo de abajo de la columna es el más cercano en planta,
                    // bajo el de arriba, en el nivel inmediato inferior y dentro
                    // de la tolerancia en planta.
                    var abajo = niveles[piso - 1]
                        .Where(n => n.Z < arriba.Z - 1.0)
                        .Select(n => (n, d: Math.Sqrt(Math.Pow(n.X - arriba.X, 2) + Math.Pow(n.Y - arriba.Y, 2))))
                        .Where(x => x.d <= TolPlantaMm)
                        .OrderBy(x => x.d).Select(x => x.n)
                        .FirstOrDefault();
                    // Nodes with no partner below within 100 mm in plan and more than 1 mm lower
                    // produce no pair.
                    if (abajo is null) continue;
                    // Both nodes need displacement results for this case, otherwise the pair is
                    // skipped.
                    if (!resultados.NodeDisp.TryGetValue(arriba.Id, out var uArriba) ||
                        !resultados.NodeDisp.TryGetValue(abajo.Id, out var uAbajo)) continue;

                    // Millimetres become metres, so 3000 mm of height gives 3 m. The difference
                    // stays signed here; Calcular takes its absolute value.
                    yield return new EntrepisoElastico(
                        Piso:           piso,
                        Elemento:       Columna(model, arriba),
                        AlturaM:        (arriba.Z - abajo.Z) / 1000.0,
                        DeltaElasticoM: (uArriba[eje] - uAbajo[eje]) / 1000.0);
                }
            }
        }

        /// <summary>Etiqueta de la columna que termina en el nodo dado.</summary>
        private static string Columna(StructuralModel model, StructuralNode arriba)
        {
            // Takes the first column that has this node as one end and whose other end lies more
            // than 1 mm lower, that is, the column ending at the node from below.
            var col = model.Elements.FirstOrDefault(e =>
                e.Type == ElementType.Column &&
                (ReferenceEquals(e.NodeI, arriba) || ReferenceEquals(e.NodeJ, arriba)) &&
                Math.Min(e.NodeI.Z, e.NodeJ.Z) < arriba.Z - 1.0);
            // When no column matches or its label is empty, the label falls back to "N" followed
            // by the node id.
            return !string.IsNullOrEmpty(col?.Label) ? col!.Label : $"N{arriba.Id}";
        }

        /// <summary>Material predominante del sistema estructural — el del material
        /// mayoritario entre las columnas; concreto armado si no hay ninguna.</summary>
        private static MaterialPredominante Predominante(StructuralModel model)
        {
            // Mode of the material types among columns that have a material; on a tie the group
            // met first wins. The cast to a nullable type makes the result null when there are no
            // such columns, which maps to reinforced concrete below.
            var moda = model.Elements
                .Where(e => e.Type == ElementType.Column && e.Material is not null)
                .GroupBy(e => e.Material!.Type)
                .OrderByDescending(g => g.Count())
                .Select(g => (MaterialType?)g.Key)
                .FirstOrDefault();

            return moda switch
            {
                MaterialType.Steel   => MaterialPredominante.Acero,
                MaterialType.Masonry => MaterialPredominante.Albanileria,
                MaterialType.Wood    => MaterialPredominante.Madera,
                _                    => MaterialPredominante.ConcretoArmado,
            };
        }
    }
}

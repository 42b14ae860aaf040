/*
 * Packs the requested piece lengths of one commercial profile into purchased stock bars and
 * returns a plan from which quantities, waste, cost and yield are read. Planificar validates the
 * profile and the cut allowance, drops non-positive lengths, and sorts the rest longest first.
 * Each piece goes into the first open bar whose DisponibleM covers the piece plus the allowance;
 * when none does, a new bar of the shortest commercial length that fits is opened. Pieces longer
 * than the largest commercial length never enter a bar and are returned in NoAsignadas.
 * PlanCorte's totals are summed from Barras on every read.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MelmeBex.Models.Encofra.Diseno
{
    /// <summary>
    /// Barras madre compradas y los cortes que salen de ellas. Inmutable una vez
    /// planificada: quien consume el plan lo lee, nunca lo altera.
    /// </summary>
    public sealed class PlanCorte
    {
        /// <summary>Perfil en el que se planificó.</summary>
        public PerfilComercial Perfil { get; init; }

        /// <summary>
        /// Defaults to empty, so a plan built without bars reports zero bars and zero metres
        /// instead of failing.
        /// </summary>
        public IReadOnlyList<BarraMadre> Barras { get; init; } = Array.Empty<BarraMadre>();

        /// <summary>N barras madre a comprar.</summary>
        public int BarrasCompradas => Barras.Count;

        /// <summary>Metros de barra madre comprados (suma de largos comerciales usados).</summary>
        public double LargoCompradoM => Barras.Sum(b => b.LargoM);

        /// <summary>Metros efectivamente cortados en piezas.</summary>
        public double LargoUtilM => Barras.Sum(b => b.UtilM);

        /// <summary>Sobrante total de todas las barras.</summary>
        public double MermaM => Barras.Sum(b => b.MermaM);

        /// <summary>Porcentaje de aprovechamiento: útil / comprado. Cuanto mayor, menos se desperdicia.</summary>
        public double Aprovechamiento => LargoCompradoM > 0 ? LargoUtilM / LargoCompradoM : 0;

        /// <summary>Piezas que ni el largo comercial mayor podía contener.</summary>
        public IReadOnlyList<double> NoAsignadas { get; init; } = Array.Empty<double>();

        /// <summary>Costo del material a <c>PrecioPorM</c>. 0 si el perfil está sin precio.</summary>
        public double Costo => LargoCompradoM * Perfil.PrecioPorM;

        /// <summary>
        /// Parameterless constructor so Planificar can fill the init-only properties with an object
        /// initializer.
        /// </summary>
        public PlanCorte() { }
    }

    /// <summary>
    /// Planificador first fit decreasing: las piezas se ordenan de mayor a menor y cada una va
    /// a la primera barra abierta donde cabe; si no cabe en ninguna, se abre una barra nueva
    /// del largo comercial más corto que la contiene.
    /// </summary>
    public static class OptimizadorCorte
    {
        /// <summary>
        /// Acomoda piezas en barras de un perfil comercial.
        /// </summary>
        /// <param name="piezasM">Piezas a cortar, metros; se ordenan de mayor a menor.</param>
        /// <param name="perfil">Perfil con sus largos comerciales.</param>
        /// <param name="holguraCorteM">
        /// Pérdida del disco por cada corte, metros. 3 mm por defecto.
        /// </param>
        public static PlanCorte Planificar(
            IEnumerable<double> piezasM, PerfilComercial perfil, double holguraCorteM = 0.003)
        {
            // Validation happens before any piece is read. A null profile, a profile with no
            // commercial lengths or a negative allowance throws. An allowance of 0 is accepted and
            // packs pieces end to end.
            if (perfil == null) throw new ArgumentNullException(nameof(perfil));
            if (perfil.LargosComercialesM.Count == 0)
                throw new ArgumentException("El perfil no tiene largos comerciales.", nameof(perfil));
            double holgura = holguraCorteM;
            if (holgura < 0) throw new ArgumentOutOfRangeException(nameof(holguraCorteM));

            // Los largos comerciales del perfil y el mayor de ellos.
            var largosDisponibles = perfil.LargosComercialesM;
            // Max is taken over a list known to be non-empty from the check above.
            double largoMax = largosDisponibles.Max();

            // Candidatos a abrir barra nueva, del menor al mayor.
            var largosOrden = largosDisponibles.OrderBy(x => x).ToList();

            // De mayor a menor: las piezas grandes limitan la forma de las barras; las chicas
            // llenan lo que sobra.
            var orden = piezasM.Where(p => p > 0).OrderByDescending(p => p).ToList();

            // Non-positive and NaN lengths were already filtered out, so only pieces that are too
            // long land in this list.
            var noAsignadas = new List<double>();
            // Una pieza mayor que el largo comercial mayor queda sin asignar.
            bool cabeEnComercial(double pieza) => pieza <= largoMax + 1e-9;
            var barras = new List<BarraMadre>();

            // Longest first, so large pieces open the bars and later short pieces fill the space
            // left in bars opened earlier.
            foreach (double pieza in orden)
            {
                // The piece is recorded as unassigned and no bar is opened for it. The 1e-9
                // tolerance lets a piece equal to the longest length after rounding still count as
                // fitting.
                if (!cabeEnComercial(pieza)) { noAsignadas.Add(pieza); continue; }

                // Primera barra ya abierta donde cabe la pieza más la holgura del corte.
                BarraMadre? barra = null;
                // Bars are scanned in the order they were opened, and the first one with enough
                // room wins, not the one with the least leftover. The 1e-12 absorbs rounding in
                // DisponibleM.
                foreach (var b in barras)
                {
                    if (b.DisponibleM + 1e-12 >= pieza + holgura) { barra = b; break; }
                }

                // No open bar has room, so a new bar is opened. Example with lengths {3, 6} and
                // allowance 0.003: a 2.5 m piece needs 2.503 and gets a 3 m bar, and a 4 m piece
                // needs 4.003 and gets a 6 m bar.
                if (barra == null)
                {
                    // Barra más corta que aloje la pieza con su holgura; si ninguna, la mayor.
                    double candidato = largosOrden
                        .FirstOrDefault(l => l + 1e-9 >= pieza + holgura);
                    // FirstOrDefault yields 0 when no length reaches piece plus allowance. That
                    // happens when the piece fits the longest length but the allowance does not: a
                    // 6 m piece with lengths {6} needs 6.003, so the bar falls back to 6 m and
                    // still receives the piece.
                    if (candidato <= 0) candidato = largoMax;

                    // Each bar is given the same allowance used in the fit tests here.
                    barra = new BarraMadre { LargoM = candidato, HolguraCorteM = holgura };
                    barras.Add(barra);
                }

                // The piece is appended to the chosen bar's cuts, whether the bar was already open
                // or just created.
                barra.Cortes.Add(pieza);
            }

            // Barras are in opening order and NoAsignadas in descending length order.
            return new PlanCorte
            {
                Perfil        = perfil,
                Barras        = barras,
                NoAsignadas   = noAsignadas,
            };
        }
    }
}

/*
 * Rules for running a slab's positive (bottom) joist bars on into its neighbours: whether two plan
 * directions are parallel, the joist phase read off bars already modelled, merged and uncovered
 * ranges along a joist, the load direction a slab takes from its supports, and the verdict from
 * the neighbours' orientations. Plan values are in the caller's units (feet for positions and
 * spans, metres for ranges along the joist).
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MelmeBex.Models.Ladrillo
{
    public static class ContinuidadPositivo
    {
        /// <summary>
        /// True when the two plan vectors are parallel (either sense) within the sine tolerance;
        /// a vector of no length is parallel to nothing.
        /// </summary>
        public static bool Paralelas((double X, double Y) a, (double X, double Y) b, double tolerancia)
        {
            double la = Math.Sqrt(a.X * a.X + a.Y * a.Y), lb = Math.Sqrt(b.X * b.X + b.Y * b.Y);
            if (la < 1e-12 || lb < 1e-12) return false;
            return Math.Abs(a.X * b.Y - a.Y * b.X) / (la * lb) <= tolerancia;
        }

        /// <summary>
        /// Joist grid offset (0 to paso) that most of the laterals share: each lateral is taken
        /// modulo paso, the phase with most others within tolerancia (measured round the circle)
        /// wins, and the mean of that group is returned. Null with no laterals or no pitch.
        /// </summary>
        public static double? Fase(IEnumerable<double> laterales, double paso, double tolerancia)
        {
            if (laterales == null || paso <= 0) return null;
            List<double> fases = laterales.Select(l => ((l % paso) + paso) % paso).ToList();
            if (fases.Count == 0) return null;
            double Distancia(double a, double b)
            {
                double d = Math.Abs(a - b) % paso;
                return Math.Min(d, paso - d);
            }
            double mejor = fases.OrderByDescending(f => fases.Count(g => Distancia(f, g) <= tolerancia)).First();
            // The group is averaged as offsets from its best member, so a group across 0/paso
            // does not average to the middle of the pitch.
            double media = mejor + fases.Where(g => Distancia(mejor, g) <= tolerancia)
                .Average(g => Math.IEEERemainder(g - mejor, paso));
            return ((media % paso) + paso) % paso;
        }

        /// <summary>
        /// Sorts the ranges by start, drops inverted ones and merges those that overlap or are
        /// separated by no more than tolerancia.
        /// </summary>
        public static List<(double, double)> Unir(IEnumerable<(double, double)> tramos, double tolerancia)
        {
            var unidos = new List<(double, double)>();
            foreach (var t in tramos.Where(t => t.Item2 >= t.Item1).OrderBy(t => t.Item1))
            {
                if (unidos.Count > 0 && t.Item1 <= unidos[unidos.Count - 1].Item2 + tolerancia)
                    unidos[unidos.Count - 1] = (unidos[unidos.Count - 1].Item1, Math.Max(unidos[unidos.Count - 1].Item2, t.Item2));
                else
                    unidos.Add(t);
            }
            return unidos;
        }

        /// <summary>Length of desde..hasta that none of the (merged) ranges covers.</summary>
        public static double Descubierto(IEnumerable<(double, double)> cubiertos, double desde, double hasta)
        {
            if (hasta <= desde) return 0;
            double cubierto = Unir(cubiertos, 0)
                .Sum(t => Math.Max(0, Math.Min(hasta, t.Item2) - Math.Max(desde, t.Item1)));
            return Math.Max(0, (hasta - desde) - cubierto);
        }

        /// <summary>
        /// Load direction of a slab from its straight supports: joists run across the supports,
        /// so each support proposes its perpendicular, weighted by its length; the direction
        /// with the longest supports wins, ties going to the shorter span. Without supports the
        /// joists run across the slab's longest edge. Luz is the slab's extent along the chosen
        /// direction.
        /// </summary>
        public static EleccionDireccion PorApoyos(IReadOnlyList<IReadOnlyList<(double X, double Y)>> contornos,
            IEnumerable<((double, double), (double, double))> bordes)
        {
            var grupos = new List<((double x, double y) Dir, double Peso)>();
            foreach (var ((x0, y0), (x1, y1)) in bordes ?? Enumerable.Empty<((double, double), (double, double))>())
            {
                double dx = x1 - x0, dy = y1 - y0, l = Math.Sqrt(dx * dx + dy * dy);
                if (l < 1e-6) continue;
                var normal = MallaAligerante.Canonica((-dy / l, dx / l));
                int i = grupos.FindIndex(g => Paralelas(g.Dir, normal, 0.02));
                if (i < 0) grupos.Add((normal, l));
                else grupos[i] = (grupos[i].Dir, grupos[i].Peso + l);
            }

            double Luz((double x, double y) d)
            {
                var (min, max) = MallaAligerante.Extension(contornos, d);
                return max >= min ? max - min : 0;
            }

            if (grupos.Count == 0)
            {
                var largo = MallaAligerante.DireccionPrincipal(contornos);
                var dir = MallaAligerante.Canonica((-largo.y, largo.x));
                return new EleccionDireccion { Direccion = dir, Luz = Luz(dir), Motivo = "0", ConApoyos = false };
            }
            var elegido = grupos.OrderByDescending(g => Math.Round(g.Peso, 6)).ThenBy(g => Luz(g.Dir)).First();
            return new EleccionDireccion
            {
                Direccion = elegido.Dir,
                Luz = Luz(elegido.Dir),
                Motivo = grupos.Count.ToString(System.Globalization.CultureInfo.InvariantCulture),
                ConApoyos = true
            };
        }

        /// <summary>
        /// How a neighbour's load direction stands to this slab's joists: SinApoyos when it was
        /// not taken from supports, Igual when parallel, else Otro.
        /// </summary>
        public static SentidoVecina Sentido(EleccionDireccion eleccion, (double X, double Y) direccion)
        {
            if (eleccion == null || !eleccion.ConApoyos) return SentidoVecina.SinApoyos;
            return Paralelas(eleccion.Direccion, direccion, 0.02) ? SentidoVecina.Igual : SentidoVecina.Otro;
        }

        /// <summary>
        /// Whether the positive bars should run on: yes when bars of a neighbour already cross
        /// this slab, or when some coplanar neighbour carries its joists the same way; no when
        /// there are no neighbours, when none of them has supports, or when they run the other way.
        /// </summary>
        public static (bool Continuo, MotivoContinuo Motivo) Sugerir(bool hayAjenos, IEnumerable<SentidoVecina> sentidos)
        {
            if (hayAjenos) return (true, MotivoContinuo.DelVecino);
            var lista = (sentidos ?? Enumerable.Empty<SentidoVecina>()).ToList();
            if (lista.Count == 0) return (false, MotivoContinuo.SinVecinos);
            if (lista.Contains(SentidoVecina.Igual)) return (true, MotivoContinuo.MismoSentido);
            if (lista.All(s => s == SentidoVecina.SinApoyos)) return (false, MotivoContinuo.SinVigas);
            return (false, MotivoContinuo.OtroSentido);
        }

        /// <summary>The reason's name, for the log.</summary>
        public static string Texto(MotivoContinuo motivo) => motivo.ToString();
    }
}

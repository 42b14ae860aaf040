/*
 * Where the wire ties go, in millimetres. Calcular finds every crossing between a longitudinal
 * segment and a transverse one whose axes pass within the two radii plus a small gap, and puts a
 * tie at the contact; near the closing corner of a closed transverse bar the tie is hooked.
 * Extremos ties lapped longitudinal bars (parallel, touching, overlapping) at both ends of the
 * overlap. Repartir applies the pattern: every tie, or every other crossing along each bar in a
 * checkerboard (lap and hook ties always stay). Centro and Cierre give a closed bar's centre and
 * its closing corner.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RalnoVan.Services
{
    public static class Reparto
    {
        /// <summary>Separación máxima entre barras que aún se amarran (mm).</summary>
        public const double HolguraMaxima = 5.0;

        /// <summary>Coseno por encima del cual dos segmentos se tienen por paralelos.</summary>
        private const double Paralelo = 0.98;

        /// <summary>Distancia máxima entre el inicio y el final de una barra cerrada, por unidad de su largo.</summary>
        private const double FraccionCierre = 0.15;

        /// <summary>Retiro de los amarres de traslape desde los extremos del solape (mm).</summary>
        private const double RetiroTraslape = 50.0;

        public static List<Amarre> Calcular(List<Seg> largo, List<Seg> traves)
        {
            var amarres = new List<Amarre>();
            foreach (Seg a in largo)
                foreach (Seg b in traves)
                {
                    if (a.Elemento == b.Elemento && a.Numero == b.Numero) continue;
                    if (Math.Abs(a.Direccion.Punto(b.Direccion)) > Paralelo) continue;
                    var (pa, pb) = MasCercanos(a, b);
                    PuntoMm entre = pb - pa;
                    double d = entre.Largo;
                    if (d > a.Radio + b.Radio + HolguraMaxima) continue;

                    PuntoMm z = d > 1e-6 ? entre.Unitario : a.Direccion.Cruz(b.Direccion).Unitario;
                    PuntoMm origen = pa + z * a.Radio;
                    // Un mismo cruce visto desde dos tramos vecinos de una curva teselada.
                    if (amarres.Any(t => t.NumeroA == a.Numero && t.NumeroB == b.Numero
                                         && t.Origen.Distancia(origen) < a.Radio + b.Radio))
                        continue;

                    PuntoMm x = a.Direccion;
                    PuntoMm y = z.Cruz(x).Unitario;
                    if (b.Relacion == Relacion.Andada) y = -y;
                    var amarre = new Amarre
                    {
                        Origen = origen, EjeX = x, EjeY = y, EjeZ = x.Cruz(y).Unitario,
                        Ra = a.Radio, Rb = b.Radio, Holgura = Math.Max(0, d - a.Radio - b.Radio),
                        ElementoA = a.Elemento, ElementoB = b.Elemento, NumeroA = a.Numero, NumeroB = b.Numero,
                    };
                    if (b.Geometria?.Cierre is PuntoMm cierre && origen.Distancia(cierre) <= 2 * (a.Radio + b.Radio))
                    {
                        amarre.Gancho = true;
                        amarre.Ancho = a.Radio + b.Radio;
                        amarre.Profundidad = origen.Distancia(cierre);
                    }
                    amarres.Add(amarre);
                }
            return amarres;
        }

        /// <summary>Amarres de traslape: en los dos extremos del solape de barras paralelas que se tocan.</summary>
        public static IEnumerable<Amarre> Extremos(List<Seg> largo)
        {
            var amarres = new List<Amarre>();
            for (int i = 0; i < largo.Count; i++)
                for (int j = i + 1; j < largo.Count; j++)
                {
                    Seg a = largo[i], b = largo[j];
                    if (a.Numero == b.Numero) continue;
                    PuntoMm u = a.Direccion;
                    if (Math.Abs(u.Punto(b.Direccion)) < Paralelo) continue;

                    // Solape a lo largo de la primera barra.
                    double b0 = (b.A - a.A).Punto(u), b1 = (b.B - a.A).Punto(u);
                    double desde = Math.Max(0, Math.Min(b0, b1)), hasta = Math.Min(a.Largo, Math.Max(b0, b1));
                    if (hasta - desde <= 0) continue;

                    PuntoMm eje = a.A + u * ((desde + hasta) / 2);
                    PuntoMm sobreB = b.A + b.Direccion * (eje - b.A).Punto(b.Direccion);
                    PuntoMm entre = sobreB - eje;
                    double d = entre.Largo;
                    if (d > a.Radio + b.Radio + HolguraMaxima || d < 1e-6) continue;

                    PuntoMm z = entre.Unitario;
                    PuntoMm y = z.Cruz(u).Unitario;
                    double retiro = Math.Min(RetiroTraslape, (hasta - desde) / 4);
                    foreach (double s in new[] { desde + retiro, hasta - retiro })
                        amarres.Add(new Amarre
                        {
                            Origen = a.A + u * s + z * a.Radio, EjeX = u, EjeY = y, EjeZ = u.Cruz(y).Unitario,
                            Ra = a.Radio, Rb = b.Radio, Holgura = Math.Max(0, d - a.Radio - b.Radio), Traslape = true,
                            ElementoA = a.Elemento, ElementoB = b.Elemento, NumeroA = a.Numero, NumeroB = b.Numero,
                        });
                }
            return amarres;
        }

        /// <summary>
        /// Todas: todos los amarres. Alternadas: a lo largo de cada barra, uno sí y uno no, con el
        /// arranque alternado de una barra a la siguiente.
        /// </summary>
        public static List<Amarre> Repartir(List<Amarre> amarres, AmarreConfig.PatronAmarre patron)
        {
            if (patron != AmarreConfig.PatronAmarre.Alternadas) return amarres.ToList();
            var salida = amarres.Where(a => a.Traslape || a.Gancho).ToList();
            foreach (var barra in amarres.Where(a => !a.Traslape && !a.Gancho).GroupBy(a => a.NumeroA))
            {
                var orden = barra.OrderBy(a => a.Origen.Punto(a.EjeX)).ToList();
                for (int i = 0; i < orden.Count; i++)
                    if ((i + barra.Key) % 2 == 0) salida.Add(orden[i]);
            }
            return salida;
        }

        /// <summary>
        /// Centro de una barra cerrada (su contorno vuelve cerca de donde empieza), como el
        /// centroide de sus tramos por largo; nulo si la barra es abierta.
        /// </summary>
        public static PuntoMm? Centro(List<(PuntoMm a, PuntoMm b)> tramos, double radio)
        {
            if (tramos.Count < 3) return null;
            double total = tramos.Sum(t => t.a.Distancia(t.b));
            if (total <= 0) return null;
            if (tramos[0].a.Distancia(tramos[tramos.Count - 1].b) > FraccionCierre * total + 2 * radio) return null;
            PuntoMm suma = new PuntoMm(0, 0, 0);
            foreach (var (a, b) in tramos)
                suma = suma + (a + b) * (a.Distancia(b) / 2);
            return suma * (1.0 / total);
        }

        /// <summary>
        /// Esquina de cierre: el vértice más alejado del centro entre los que quedan a menos del
        /// alcance de los dos extremos de la barra; nula si no hay ninguno.
        /// </summary>
        public static PuntoMm? Cierre(IEnumerable<(PuntoMm a, PuntoMm b)> tramos, PuntoMm centro, double alcance)
        {
            var lista = tramos.ToList();
            if (lista.Count < 3) return null;
            PuntoMm inicio = lista[0].a, fin = lista[lista.Count - 1].b;
            PuntoMm? mejor = null;
            foreach (PuntoMm v in lista.Skip(1).Select(t => t.a))
            {
                if (v.Distancia(inicio) > alcance || v.Distancia(fin) > alcance) continue;
                if (mejor == null || v.Distancia(centro) > mejor.Value.Distancia(centro)) mejor = v;
            }
            return mejor;
        }

        /// <summary>Puntos más cercanos entre dos segmentos.</summary>
        private static (PuntoMm, PuntoMm) MasCercanos(Seg s1, Seg s2)
        {
            PuntoMm d1 = s1.B - s1.A, d2 = s2.B - s2.A, r = s1.A - s2.A;
            double a = d1.Punto(d1), e = d2.Punto(d2), f = d2.Punto(r);
            double s, t;
            if (a <= 1e-12 && e <= 1e-12) return (s1.A, s2.A);
            if (a <= 1e-12) { s = 0; t = Limitar(f / e); }
            else
            {
                double c = d1.Punto(r);
                if (e <= 1e-12) { t = 0; s = Limitar(-c / a); }
                else
                {
                    double b = d1.Punto(d2), den = a * e - b * b;
                    s = den > 1e-12 ? Limitar((b * f - c * e) / den) : 0;
                    t = (b * s + f) / e;
                    if (t < 0) { t = 0; s = Limitar(-c / a); }
                    else if (t > 1) { t = 1; s = Limitar((b - c) / a); }
                }
            }
            return (s1.A + d1 * s, s2.A + d2 * t);
        }

        private static double Limitar(double v) => v < 0 ? 0 : v > 1 ? 1 : v;
    }
}

/*
 * The wire of one tie, as centre-line paths in the tie's own frame, in millimetres: X along the
 * first bar, Z from the first bar toward the second, the contact between them at the origin (the
 * first bar's axis at z = -ra; the second's at z = rb + gap, along Y when they cross, along X when
 * they lap). Each tie type is a set of closed wraps: a diagonal loop round both bars (simple), two
 * side by side (double), one on each diagonal (cross; in one path, figure eight), a saddle that
 * passes under the first bar on each side of the second and over it, and extra turns round the
 * second bar alone. A hooked tie is an open U over both bars whose legs reach the given depth; a
 * lap tie is two turns round both parallel bars. Longitud adds up the paths.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RalnoVan.Services
{
    public static class AmarreAlambre
    {
        public enum TipoAmarre
        {
            Simple,
            VueltaYSimple,
            Doble,
            Cruz,
            Ocho,
            Silla,
            SillaConVuelta,
            SillaDobleVuelta
        }

        private static readonly PuntoMm Z = new PuntoMm(0, 0, 1);
        private static readonly PuntoMm Diagonal = new PuntoMm(1, 1, 0).Unitario;
        private static readonly PuntoMm Contradiagonal = new PuntoMm(1, -1, 0).Unitario;

        /// <summary>Amarre en un cruce, según su tipo.</summary>
        public static List<List<PuntoMm>> Circunferencial(TipoAmarre tipo, double ra, double rb, double dw, double holgura)
        {
            double rw = dw / 2;
            double zb = -2 * ra - rw, zt = 2 * rb + holgura + rw;
            double e = Math.Max(ra, rb) + rw;
            var d1 = Lazo(Diagonal, e, zb, zt, new PuntoMm(0, 0, 0));
            var d2 = Lazo(Contradiagonal, e, zb, zt, new PuntoMm(0, 0, 0));
            var caminos = new List<List<PuntoMm>>();
            switch (tipo)
            {
                case TipoAmarre.Doble:
                    PuntoMm lado = Z.Cruz(Diagonal) * dw;
                    caminos.Add(Lazo(Diagonal, e, zb, zt, -lado));
                    caminos.Add(Lazo(Diagonal, e, zb, zt, lado));
                    break;
                case TipoAmarre.Cruz:
                    caminos.Add(d1);
                    caminos.Add(d2);
                    break;
                case TipoAmarre.Ocho:
                    caminos.Add(d1.Concat(d2.Skip(1)).ToList());
                    break;
                case TipoAmarre.Silla:
                case TipoAmarre.SillaConVuelta:
                case TipoAmarre.SillaDobleVuelta:
                    caminos.Add(Silla(ra, rb, rw, zb, zt));
                    break;
                default:
                    caminos.Add(d1);
                    break;
            }

            // Vueltas sobre la segunda barra sola, fuera del alcance de la primera.
            int vueltas = tipo == TipoAmarre.VueltaYSimple || tipo == TipoAmarre.SillaConVuelta ? 1
                : tipo == TipoAmarre.SillaDobleVuelta ? 2 : 0;
            double y0 = ra + dw + rw;
            for (int i = 0; i < vueltas; i++)
                caminos.Add(Lazo(new PuntoMm(1, 0, 0), rb + rw, holgura - rw, zt, new PuntoMm(0, i == 0 ? y0 : -y0, 0)));
            return caminos;
        }

        /// <summary>Amarre de gancho en la esquina de cierre: una U abierta sobre las dos barras.</summary>
        public static List<List<PuntoMm>> Gancho(double ra, double rb, double dw, double ancho, double profundidad)
        {
            double rw = dw / 2;
            double zb = -2 * ra - rw - profundidad, zt = 2 * rb + rw;
            double a = ancho + rw;
            return new List<List<PuntoMm>>
            {
                new List<PuntoMm> { P(Diagonal, -a, zb), P(Diagonal, -a, zt), P(Diagonal, a, zt), P(Diagonal, a, zb) }
            };
        }

        /// <summary>Amarre de traslape: dos vueltas alrededor de las dos barras paralelas.</summary>
        public static List<List<PuntoMm>> Traslape(double ra, double rb, double dw, double holgura)
        {
            double rw = dw / 2;
            double zb = -2 * ra - rw, zt = 2 * rb + holgura + rw;
            double m = Math.Max(ra, rb) + rw;
            var y = new PuntoMm(0, 1, 0);
            return new List<List<PuntoMm>>
            {
                Lazo(y, m, zb, zt, new PuntoMm(-dw, 0, 0)),
                Lazo(y, m, zb, zt, new PuntoMm(dw, 0, 0)),
            };
        }

        public static double Longitud(List<List<PuntoMm>> caminos) =>
            caminos.Sum(c => c.Zip(c.Skip(1), (a, b) => a.Distancia(b)).Sum());

        /// <summary>Lazo cerrado en el plano vertical de <paramref name="h"/>, de semiancho e.</summary>
        private static List<PuntoMm> Lazo(PuntoMm h, double e, double zb, double zt, PuntoMm desplazamiento)
        {
            var lazo = new List<PuntoMm> { P(h, -e, zb), P(h, e, zb), P(h, e, zt), P(h, -e, zt), P(h, -e, zb) };
            return lazo.Select(p => p + desplazamiento).ToList();
        }

        /// <summary>
        /// Silla: baja bajo la primera barra a un lado de la segunda, pasa por encima de ésta y
        /// vuelve bajo la primera al otro lado.
        /// </summary>
        private static List<PuntoMm> Silla(double ra, double rb, double rw, double zb, double zt)
        {
            double s = rb + rw, e = ra + rw;
            return new List<PuntoMm>
            {
                new PuntoMm(-s, -e, zt), new PuntoMm(-s, -e, zb), new PuntoMm(-s, e, zb), new PuntoMm(-s, e, zt),
                new PuntoMm(s, e, zt), new PuntoMm(s, e, zb), new PuntoMm(s, -e, zb), new PuntoMm(s, -e, zt),
                new PuntoMm(-s, -e, zt),
            };
        }

        private static PuntoMm P(PuntoMm h, double s, double z) => h * s + Z * z;
    }
}

/*
 * Holds a retaining wall's section dimensions in millimetres, with the stem's back face at u = 0
 * and the top of the footing at v = 0. From these it derives footing extents, the shape class,
 * face positions interpolated linearly with height, and closed outlines as point lists with
 * near-duplicates removed. Espejada reflects the section. SeccionLeida places the section in the
 * wall frame through a sign and two offsets, keeping model positions unchanged when the section is
 * mirrored.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RalnoVan.Services.MuroEspecial
{
    /// <summary>
    ///     Dimensiones del sólido, en milímetros y con la cara del trasdós en el cero.
    /// </summary>
    public sealed class GeometriaMuro
    {
        /// <summary>Libre en la coronación; en la base es cero.</summary>
        public double LibreCorona { get; set; }
        /// <summary>
        /// Left edge in u, width, and depth below the footing bottom of the key under the footing.
        /// </summary>
        public double DentellonDesde { get; set; }
        public double DentellonAncho { get; set; }
        public double DentellonAlto { get; set; }

        /// <summary>
        /// Defaults give a 10 m long, 3 m high wall with a 300 mm stem and a 500 mm footing.
        /// </summary>
        public double Largo { get; set; } = 10000;
        public double Altura { get; set; } = 3000;

        public double TierraBase { get; set; } = 300;
        public double TierraCorona { get; set; } = 300;
        public double AltoZapata { get; set; } = 500;
        public double Puntera { get; set; } = 600;
        public double Talon { get; set; } = 1500;

        public double EspesorBase => TierraBase;
        public double EspesorCorona => TierraCorona - LibreCorona;

        /// <summary>
        /// With the defaults, the footing runs from u = -600 to 300 + 1500 = 1800, is 2400 wide,
        /// and has its bottom at -500.
        /// </summary>
        public double ZapataIzquierda => -Puntera;
        public double ZapataDerecha => TierraBase + Talon;
        public double AnchoZapata => ZapataDerecha - ZapataIzquierda;
        public double FondoZapata => -AltoZapata;
        public double FondoDentellon => FondoZapata - DentellonAlto;

        /// <summary>
        /// Both tests use a 1 mm threshold, so a footing no wider than the stem base counts as no
        /// footing.
        /// </summary>
        public bool TieneZapata => AltoZapata > 1 && AnchoZapata > TierraBase + 1;
        public bool TieneDentellon => TieneZapata && DentellonAncho > 1 && DentellonAlto > 1;

        public FormaMuro Forma
        {
            get
            {
                if (!TieneZapata)
                    return FormaMuro.SoloPantalla;

                // A toe or heel of 50 mm or less counts as absent. Neither side present also gives
                // LInvertida.
                bool izq = Puntera > 50, der = Talon > 50;
                return izq && der ? FormaMuro.TInvertida
                     : der        ? FormaMuro.L
                                  : FormaMuro.LInvertida;
            }
        }

        /// <summary>
        ///     Libre a la cota v de la pantalla, lineal desde cero en la base hasta
        ///     LibreCorona en la coronación.
        /// </summary>
        public double LibreEn(double v)
            => Altura <= 0 ? 0 : LibreCorona * v / Altura;

        /// <summary>
        /// Example: TierraBase 300, TierraCorona 200 and Altura 3000 give 250 at v = 1500. Zero or
        /// negative height returns the base value.
        /// </summary>
        public double TierraEn(double v)
            => Altura <= 0 ? TierraBase : TierraBase + (TierraCorona - TierraBase) * v / Altura;

        /// <summary>Espesor de la pantalla a la cota dada.</summary>
        public double EspesorEn(double v) => TierraEn(v) - LibreEn(v);


        // ---- contornos

        public List<PuntoMuro> Pantalla()
            => new List<PuntoMuro>
            {
                new PuntoMuro(0,              0),
                new PuntoMuro(TierraBase,     0),
                new PuntoMuro(TierraCorona,   Altura),
                new PuntoMuro(LibreCorona,    Altura),
            };

        /// <summary>
        /// Without a footing, returns an empty list.
        /// </summary>
        public List<PuntoMuro> Zapata()
        {
            if (!TieneZapata)
                return new List<PuntoMuro>();

            var c = new List<PuntoMuro>
            {
                new PuntoMuro(ZapataIzquierda, FondoZapata),
            };

            if (TieneDentellon)
            {
                // The key is clamped to the footing width before its four corners are inserted
                // along the bottom edge.
                double dl = Math.Max(ZapataIzquierda, DentellonDesde);
                double dr = Math.Min(ZapataDerecha, DentellonDesde + DentellonAncho);
                c.Add(new PuntoMuro(dl, FondoZapata));
                c.Add(new PuntoMuro(dl, FondoDentellon));
                c.Add(new PuntoMuro(dr, FondoDentellon));
                c.Add(new PuntoMuro(dr, FondoZapata));
            }

            // The outline goes along the bottom, up the right side, then back along the top.
            c.Add(new PuntoMuro(ZapataDerecha, FondoZapata));
            c.Add(new PuntoMuro(ZapataDerecha, 0));
            c.Add(new PuntoMuro(ZapataIzquierda, 0));

            return SinRepetidos(c);
        }

        public List<PuntoMuro> Contorno()
        {
            if (!TieneZapata)
                return Pantalla();

            // La zapata trae su cierre superior; el de la pantalla se recorre de
            // regreso hasta la cara del trasdós.
            List<PuntoMuro> c = Zapata();
            // Drops the footing's two top corners so the stem can be inserted into the top edge.
            c.RemoveAt(c.Count - 1);
            c.RemoveAt(c.Count - 1);

            // With the defaults, the top part becomes (1800,0), (300,0), (300,3000), (0,3000),
            // (0,0), (-600,0), which closes on (-600,-500).
            c.Add(new PuntoMuro(ZapataDerecha, 0));
            c.Add(new PuntoMuro(TierraBase, 0));
            c.Add(new PuntoMuro(TierraCorona, Altura));
            c.Add(new PuntoMuro(LibreCorona, Altura));
            c.Add(new PuntoMuro(0, 0));
            c.Add(new PuntoMuro(ZapataIzquierda, 0));

            return SinRepetidos(c);
        }

        /// <summary>
        ///     Mínimo y máximo de u en el contorno completo.
        /// </summary>
        public (double Inicio, double Fin) Extension()
        {
            // With a footing this is the footing width, for example (-600, 1800) with the
            // defaults; otherwise it is the stem extent.
            List<PuntoMuro> c = Contorno();
            return (c.Min(q => q.U), c.Max(q => q.U));
        }

        /// <summary>
        /// A shallow copy is enough because every field is a double.
        /// </summary>
        public GeometriaMuro Clonar() => (GeometriaMuro)MemberwiseClone();

        /// <summary>Mira de frente — es una reflexión en planta, no una rotación.</summary>
        public GeometriaMuro Espejada()
        {
            // Maps every u to TierraBase - u and swaps toe and heel. Example: TierraBase 300,
            // TierraCorona 200 and LibreCorona 0 become LibreCorona 100 and TierraCorona 300.
            double t = TierraBase;
            return new GeometriaMuro
            {
                Largo = Largo, Altura = Altura,
                TierraBase = t, LibreCorona = t - TierraCorona,
                TierraCorona = t - LibreCorona,
                AltoZapata = AltoZapata, Puntera = Talon, Talon = Puntera,
                DentellonDesde = t - (DentellonDesde + DentellonAncho),
                DentellonAncho = DentellonAncho, DentellonAlto = DentellonAlto,
            };
        }

        private static List<PuntoMuro> SinRepetidos(List<PuntoMuro> p)
        {
            // Drops any point within 0.5 mm of the previous one.
            var o = new List<PuntoMuro>();
            foreach (var q in p)
                if (o.Count == 0 || o[o.Count - 1].Distancia(q) > 0.5)
                    o.Add(q);

            // Also drops the last point if it closes onto the first, since outlines are implicitly
            // closed.
            if (o.Count > 1 && o[0].Distancia(o[o.Count - 1]) <= 0.5)
                o.RemoveAt(o.Count - 1);
            return o;
        }
    }

    /// <summary>
    ///     Sección leída del modelo: su geometría y cómo se ubica en el marco del muro.
    /// </summary>
    public sealed class SeccionLeida
    {
        /// <summary>
        ///     La misma sección espejada: invierte el signo y corre la base lo que
        ///     mide TierraBase.
        /// </summary>
        public SeccionLeida Espejada() => new SeccionLeida
        {
            Geometria   = Geometria.Espejada(),
            SignoTierra = -SignoTierra,
            LibreBase   = LibreBase + SignoTierra * Geometria.TierraBase,
            Cero        = Cero,
        };

        /// <summary>Signo del eje u en el marco del muro.</summary>
        public int SignoTierra { get; set; } = 1;

        /// <summary>Posición en y, en mm, del cero de u.</summary>
        public double LibreBase { get; set; }

        /// <summary>Posición en z, en mm, del cero de v.</summary>
        public double Cero { get; set; }

        public bool LadoPorZapata { get; set; }

        public GeometriaMuro Geometria { get; set; } = new GeometriaMuro();

        /// <summary>
        /// This is the same mapping Punto in EmisorArmadoMuro applies before unit conversion.
        /// Espejada preserves it for every point: with u' = TierraBase - u, LibreBase +
        /// S·TierraBase - S·(TierraBase - u) = LibreBase + S·u.
        /// </summary>
        public double Y(double u) => LibreBase + SignoTierra * u;
    }
}

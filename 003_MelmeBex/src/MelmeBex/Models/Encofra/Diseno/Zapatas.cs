/*
 * Pure numeric helpers for footing formwork. Hiladas stacks board courses up a panel, and Estacas
 * spreads stakes over free spans. Arriostre and ConTornapunta decide, from the height, which
 * stakes get a diagonal brace. Partir splits an over-long board with joints on stakes, and
 * Tornapunta builds a brace outline from its head and foot points. Presets supplies the standard
 * sizes the caller feeds into these.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MelmeBex.Models.Encofra.Diseno
{
    /// <summary>
    /// One board course starting at Desde, Alto tall; Cortada is true when it is narrower than a
    /// whole board.
    /// </summary>
    public readonly struct Hilada
    {
        public Hilada(double desde, double alto, bool cortada)
        { Desde = desde; Alto = alto; Cortada = cortada; }
        public double Desde { get; }
        public double Alto { get; }
        public double Hasta => Desde + Alto;
        public bool Cortada { get; }
    }

    /// <summary>
    /// Medidas de un encofrado de zapata: tablón, estacas, tornapuntas y solera.
    /// </summary>
    public sealed class PresetZapata
    {
        public string Clave { get; set; } = "";
        public double EspesorTablonIn { get; set; }
        public double AlturaTablonIn { get; set; }
        public double LargoTablonM { get; set; }
        public double AnchoEstacaIn { get; set; }
        public double LargoEstacaIn { get; set; }
        public double HincadoM { get; set; }
        public double SepMaxEstacasM { get; set; }
        public double EspesorTornapuntaIn { get; set; }
        public double AnchoTornapuntaIn { get; set; }
        public double DistanciaPieM { get; set; }
        public double AnchoSoleraIn { get; set; }
        public double EspesorSoleraIn { get; set; }
        /// <summary>Altura libre sobre el terreno.</summary>
        public double SobreTerrenoM { get; set; }
    }

    public static class PlanZapata
    {
        /// <summary>
        /// The instances are shared, and their properties have public setters, so changing one
        /// preset is seen by every later caller.
        /// </summary>
        public static IReadOnlyList<PresetZapata> Presets { get; } = new[]
        {
            new PresetZapata { Clave = "Encofra_Medidas_Estandar", EspesorTablonIn = 1.5, AlturaTablonIn = 8.0,  LargoTablonM = 3.05, AnchoEstacaIn = 2.0, LargoEstacaIn = 4, HincadoM = 0.45, SepMaxEstacasM = 0.6, EspesorTornapuntaIn = 2, AnchoTornapuntaIn = 3, DistanciaPieM = 0.4,  AnchoSoleraIn = 3, EspesorSoleraIn = 2, SobreTerrenoM = 0.15 },
            new PresetZapata { Clave = "Encofra_Medidas_Liviana",  EspesorTablonIn = 1.0, AlturaTablonIn = 8.0,  LargoTablonM = 3.05, AnchoEstacaIn = 2.0, LargoEstacaIn = 3, HincadoM = 0.40, SepMaxEstacasM = 0.5, EspesorTornapuntaIn = 2, AnchoTornapuntaIn = 3, DistanciaPieM = 0.35, AnchoSoleraIn = 3, EspesorSoleraIn = 2, SobreTerrenoM = 0.15 },
            new PresetZapata { Clave = "Encofra_Medidas_Ancha",    EspesorTablonIn = 1.5, AlturaTablonIn = 10.0, LargoTablonM = 3.66, AnchoEstacaIn = 2.0, LargoEstacaIn = 4, HincadoM = 0.50, SepMaxEstacasM = 0.6, EspesorTornapuntaIn = 2, AnchoTornapuntaIn = 4, DistanciaPieM = 0.45, AnchoSoleraIn = 4, EspesorSoleraIn = 2, SobreTerrenoM = 0.15 },
            new PresetZapata { Clave = "Encofra_Medidas_Triplay",  EspesorTablonIn = 0.71, AlturaTablonIn = 48.0, LargoTablonM = 2.44, AnchoEstacaIn = 2.0, LargoEstacaIn = 4, HincadoM = 0.45, SepMaxEstacasM = 0.4, EspesorTornapuntaIn = 2, AnchoTornapuntaIn = 3, DistanciaPieM = 0.4,  AnchoSoleraIn = 3, EspesorSoleraIn = 2, SobreTerrenoM = 0.15 },
        };

        /// <summary>
        /// Height limits read by Arriostre.
        /// </summary>
        public const double AltoSoloEstacasM = 0.30;
        public const double AltoAlternasM = 0.50;

        /// <summary>Las hiladas del paño: enteras de un tablón, una sobre otra. Si la última
        /// se queda por debajo del sobrante mínimo, se reparte entre las demás, parejas.</summary>
        public static List<Hilada> Hiladas(double alto, double alturaTablon, double sobranteMinimo)
        {
            var v = new List<Hilada>();
            // The negated test also turns away NaN.
            if (!(alto > 0)) return v;
            // Without a usable board height the whole panel becomes a single uncut course.
            if (!(alturaTablon > 0)) { v.Add(new Hilada(0, alto, false)); return v; }
            // The small epsilon keeps an exact multiple from adding a course: 0.6 / 0.2 gives 3
            // courses, not 4.
            int n = Math.Max(1, (int)Math.Ceiling(alto / alturaTablon - 1e-9));
            if (n == 1) { v.Add(new Hilada(0, alto, alto < alturaTablon - 1e-9)); return v; }
            double ultima = alto - (n - 1) * alturaTablon;
            // Example: height 0.45, board 0.2 and minimum 0.1 give n = 3 and a last course of
            // 0.05, so two even courses of 0.225 are made instead, each marked uncut.
            if (ultima < sobranteMinimo)
            {
                double parejo = alto / (n - 1);
                for (int i = 0; i < n - 1; i++) v.Add(new Hilada(i * parejo, parejo, false));
                return v;
            }
            for (int i = 0; i < n - 1; i++) v.Add(new Hilada(i * alturaTablon, alturaTablon, false));
            v.Add(new Hilada((n - 1) * alturaTablon, ultima, ultima < alturaTablon - 1e-9));
            return v;
        }

        /// <summary>Posiciones de las estacas en los tramos libres donde caben: una al centro
        /// si el tramo es corto; si no, repartidas de extremo a extremo sin pasar de la
        /// separación máxima.</summary>
        public static List<double> Estacas(IEnumerable<Tramo> libres, double sepMax, double ancho, double margen, double sepMin = 0)
        {
            var v = new List<double>();
            if (libres == null) return v;
            foreach (var t in libres.OrderBy(x => x.Desde))
            {
                // A span narrower than one stake gets none.
                if (t.Largo < ancho - 1e-9) continue;                 // no cabe la estaca
                // a and b are the first and last stake centres, set in from the span ends by the
                // margin plus half a width.
                double a = t.Desde + margen + ancho / 2;
                double b = t.Hasta - margen - ancho / 2;
                // When two stakes would not fit apart, one goes at the span centre instead of at a
                // or b.
                if (b < a + Math.Max(sepMin, ancho)) { v.Add(t.Centro); continue; }     // una sola, al centro
                // The number of gaps is rounded up so no gap exceeds sepMax, giving k + 1 stakes.
                // With a = 0.1, b = 1.3 and sepMax 0.5, k = 3 and the stakes sit at 0.1, 0.5, 0.9
                // and 1.3. A sepMax of zero or less places stakes only at both ends.
                int k = sepMax > 0 ? Math.Max(1, (int)Math.Ceiling((b - a) / sepMax - 1e-9)) : 1;
                for (int i = 0; i <= k; i++) v.Add(a + (b - a) * i / k);
            }
            return v;
        }

        /// <summary>Modo de arriostre según la altura: hasta 0,30 solo estacas, hasta 0,50
        /// alternas y por encima todas.</summary>
        public static ModoArriostre Arriostre(double altoM)
        {
            // The epsilon makes a height of exactly 0.30 count as stakes only.
            if (altoM <= AltoSoloEstacasM + 1e-9) return ModoArriostre.SoloEstacas;
            if (altoM <= AltoAlternasM + 1e-9) return ModoArriostre.Alternas;
            return ModoArriostre.Todas;
        }

        /// <summary>
        /// Returns the indexes of the stakes that get a brace: all of them in Todas mode, and in
        /// Alternas the even ones plus the last, so 4 stakes give 0, 2 and 3.
        /// </summary>
        public static List<int> ConTornapunta(int estacas, ModoArriostre modo)
        {
            var v = new List<int>();
            if (estacas <= 0 || modo == ModoArriostre.SoloEstacas) return v;
            for (int i = 0; i < estacas; i++)
                if (modo == ModoArriostre.Todas || i % 2 == 0 || i == estacas - 1) v.Add(i);
            return v;
        }

        /// <summary>Parte un tablón que no cabe a lo largo. La junta cae sobre la última estaca
        /// a su alcance y nunca a más del largo comercial. Devuelve el tablón entero si cabe.</summary>
        public static List<Tramo> Partir(Tramo tablon, double largoMax, IReadOnlyList<double> estacas)
        {
            var v = new List<Tramo>();
            // A board that fits, or a limit that is not positive, returns the board whole.
            if (!(largoMax > 0) || tablon.Largo <= largoMax + 1e-9) { v.Add(tablon); return v; }
            var junta = (estacas ?? Array.Empty<double>()).OrderBy(e => e).ToList();
            double desde = tablon.Desde;
            while (tablon.Hasta - desde > largoMax + 1e-9)
            {
                double tope = desde + largoMax;
                double cut = tope;
                foreach (double e in junta)
                    if (e > desde + largoMax * 0.25 && e <= tope + 1e-9) cut = e;
                v.Add(new Tramo(desde, cut));
                desde = cut;
            }
            // The remaining piece goes to the board's end.
            v.Add(new Tramo(desde, tablon.Hasta));
            return v;
        }

        /// <summary>Sección de la tornapunta entre la cabeza y el pie, de <paramref name="ancho"/>
        /// perpendicular, cortada en horizontal al nivel del pie y en vertical en la cabeza.
        /// Devuelve null si la geometría no da.</summary>
        public static Punto2[] Tornapunta(
            double nCabeza, double zCabeza, double nPie, double zPie, double ancho)
        {
            double du = nPie - nCabeza, dz = zPie - zCabeza;
            double modulo = Math.Sqrt(du * du + dz * dz);
            // The foot must lie further out than the head (du > 0) and below it (dz < 0).
            if (modulo < 1e-9 || du <= 1e-9 || dz >= -1e-9 || !(ancho > 0)) return null;
            double u = du / modulo, v = dz / modulo;
            // The vertical cut at the head spans the width divided by the horizontal part of the
            // direction.
            double zB = zCabeza - ancho / u;                         // fondo arriba
            // Where the brace's other long edge meets the foot level. For the head at (0, 1), the
            // foot at (1, 0) and width 0.1, zB and uL both come to about 0.8586.
            double uL = nCabeza + ancho * v + u * (zPie - zCabeza + ancho * u) / v; // extremo abajo
            // A width too large for the brace's run would push the head's lower corner below the
            // foot or the far corner behind the head.
            if (zB <= zPie + 1e-9 || uL <= nCabeza + 1e-9) return null;
            // Corners in order: head top, foot, the other edge at foot level, head bottom.
            return new[] { new Punto2(nCabeza, zCabeza), new Punto2(nPie, zPie),
                           new Punto2(uL, zPie), new Punto2(nCabeza, zB) };
        }
    }
}

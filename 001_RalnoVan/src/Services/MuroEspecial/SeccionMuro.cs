/*
 * Derives a wall's geometry from the outlines of its stem and footing, both given as (U, V)
 * polygons where V is the vertical level. Tramo gives the horizontal span that a set of polygons
 * covers at one level, and Desde samples spans at chosen levels. It first finds the stem's base
 * and crest levels, then splits the footing outline into a slab and a key below it. Next it picks
 * the soil side, and finally measures the toe, heel and key from the stem's base face.
 */
namespace RalnoVan.Services.MuroEspecial
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// Lee una sección vertical de un muro de tierra. Pantalla = contorno
    /// de concreto; cimiento = zapata (vacío <=> no hay zapata).
    /// </summary>
    public static class SeccionMuro
    {
        /// <summary>
        /// Fraction of the widest sampled footing width. Sampling from the top stops at the first
        /// width below it, so with a widest width of 3000 the slab ends where the width drops under
        /// 1800.
        /// </summary>
        private const double Umbral = 0.6;

        /// <summary>
        /// Intervalo que cubre todos los cruces del contorno a una cota
        /// dada; null si ningún polígono la corta.
        /// </summary>
        public static ( double i, double d )? Tramo(
            IEnumerable<IList<PuntoMuro>> poligonos,
            double v )
        {
            // If no edge crosses the level, these sentinels leave desde greater than hasta, and
            // the method returns null.
            double desde = double.MaxValue, hasta = double.MinValue;
            foreach ( var poligono in poligonos )
                for ( int i = 0, n = poligono.Count; i < n; i++ )
                {
                    var a = poligono[ i ];
                    var b = poligono[ ( i + 1 ) % n ];
                    // The test is half-open, so horizontal edges never count and a vertex lying
                    // exactly on v is counted once. At a polygon's exact top level nothing
                    // crosses, which is why callers sample a small guard inside.
                    bool crce = ( a.V <= v && v < b.V ) || ( b.V <= v && v < a.V );
                    if ( !crce )
                        continue;
                    // Linear interpolation along the edge; the crossing test guarantees a.V
                    // differs from b.V. For a 0–10 square at v = 5 the two vertical sides give u =
                    // 0 and u = 10, so the result is (0, 10), with any gap between polygons
                    // included.
                    double u = a.U + ( v - a.V ) * ( b.U - a.U ) / ( b.V - a.V );
                    desde = Math.Min( desde, u );
                    hasta = Math.Max( hasta, u );
                }
            return desde <= hasta ? ( desde, hasta ) : null;
        }

        /// <param name="ladoPorDefecto">
        /// Cara izquierda (-) o derecha (+) cuando la placa es simétrica.
        /// </param>
        /// <param name="ladoForzado">Si se da, se respeta siempre.</param>
        /// <returns>null si la placa no describe nada razonable.</returns>
        public static SeccionLeida? Desde(
            IList<IList<PuntoMuro>> pantalla,
            IList<IList<PuntoMuro>> cimiento,
            double largo,
            int ladoPorDefecto = +1,
            int? ladoForzado = null )
        {
            // Polygons with fewer than three points are dropped before any level is read.
            var pan = pantalla.Where( p => p.Count >= 3 ).ToList();
            if ( pan.Count == 0 )
                return null;
            double nivelMin = pan.SelectMany( p => p ).Min( q => q.V );  // desplante
            double nivelMax = pan.SelectMany( p => p ).Max( q => q.V );  // corona
            if ( nivelMax - nivelMin < 100 )   // < 100: corrupto
                return null;

            // With no usable footing polygon, the footing stays absent and the stem is measured
            // from its own lowest point.
            var zap = cimiento.Where( p => p.Count >= 3 ).ToList();
            double desplante = nivelMin;
            double altoZap = 0;
            double nivelZap = nivelMin;
            ( double i, double d )? zapata = null, dentella = null;
            double altoDen = 0;
            if ( zap.Count > 0 )
            {
                double zapMax = zap.SelectMany( p => p ).Max( q => q.V );
                double zapMin = zap.SelectMany( p => p ).Min( q => q.V );
                // El cimiento debe quedar en la mitad inferior de la
                // pantalla; si no, no se toma como zapata.
                if ( zapMax - zapMin > 50 && zapMax <= nivelMin + 0.5 * ( nivelMax - nivelMin ) )
                {
                    // Se barre el cimiento de arriba abajo: donde el ancho
                    // cae bajo Umbral del máximo termina la zapata.
                    double ventana = Math.Max( 1, Math.Min(
                        10, ( zapMax - zapMin ) / 400.0 ) );
                    double mejor = 0;
                    var anchos = new List<( double h, double w )>();
                    // The window is the footing height divided by 400, clamped to between 1 and
                    // 10: a footing 1000 high gives 2.5, sampled at its centre from 1.25 below the
                    // top.
                    for ( double h = zapMax - ventana / 2; h > zapMin; h -= ventana )
                    {
                        var t = Tramo( zap, h );
                        double w = t == null ? 0 : t.Value.d - t.Value.i;
                        anchos.Add( ( h, w ) );
                        mejor = Math.Max( mejor, w );
                    }
                    nivelZap = zapMax;
                    // nivelZap moves down to the bottom of each wide window and stops at the first
                    // narrow one. The part below that point becomes the key.
                    foreach ( var ( h, w ) in anchos )
                    {
                        if ( w >= Umbral * mejor )
                            nivelZap = h - ventana / 2;
                        else
                            break;
                    }
                    // Height is then measured from the top of the footing, so the footing's
                    // thickness is not counted in the stem height.
                    desplante = zapMax;
                    altoZap = zapMax - nivelZap;
                    // The footing width is read at its mid-thickness, away from the sloping or
                    // stepped edges.
                    zapata = Tramo( zap, ( zapMax + nivelZap ) / 2 );

                    // El dentellón es lo que queda del cimiento bajo la
                    // zapata; con 20 o menos de alto no cuenta.
                    altoDen = nivelZap - zapMin;
                    if ( altoDen > 20 )
                        dentella = Tramo( zap, nivelZap - altoDen / 2 );
                    else
                        altoDen = 0;
                }
            }

            double alto = nivelMax - desplante;
            if ( alto < 100 )   // solo cimiento, o un alzado menor a 100
                return null;

            // Anchos de base y coronación por intervalos, probados a una
            // guarda del centésimo del alto, con tope.
            double guarda = Math.Min( 5, alto * 0.01 );
            // If the stem does not cross just above the footing top, it is read again near the
            // stem's own lowest point.
            var alzado0 = Tramo( pan, desplante + guarda )
                ?? Tramo( pan, nivelMin + guarda );
            var alzado1 = Tramo( pan, nivelMax - guarda );
            if ( alzado0 == null || alzado1 == null )
                return null;
            // b0/b1 are the left and right faces at the base, and c0/c1 are the same faces at the
            // crest.
            double b0 = alzado0.Value.i, b1 = alzado0.Value.d;
            double c0 = alzado1.Value.i, c1 = alzado1.Value.d;

            // Lado de tierra: el forzado si se da; si no, el del alero
            // mayor de la zapata (el talón); si no, el de por defecto.
            int tierra = ladoPorDefecto >= 0 ? +1 : -1;
            bool porZapata = false;
            if ( ladoForzado.HasValue )
            {
                tierra = ladoForzado.Value >= 0 ? +1 : -1;
            }
            else if ( zapata.HasValue )
            {
                // These are the footing overhangs on each side. With a footing of (-500, 2500) and
                // a base of (0, 400), iz = 500 and dr = 2100, so the soil side is +1 (the heel is
                // on the right).
                double iz = b0 - zapata.Value.i;
                double dr = zapata.Value.d - b1;
                if ( Math.Abs( dr - iz ) > 10 )     // > 10: hay alero
                {
                    tierra = dr > iz ? +1 : -1;
                    porZapata = true;
                }
            }

            var geo = new GeometriaMuro
            {
                Largo = largo,
                Altura = alto,
                TierraBase = b1 - b0,
                AltoZapata = zapata.HasValue ? altoZap : 0,
            };
            double libre;
            if ( tierra > 0 )
            {
                // With the soil on the right, the free face is the left base face b0, and every
                // distance is measured from it toward the soil.
                libre = b0;
                geo.LibreCorona = c0 - b0;
                geo.TierraCorona = c1 - b0;
                if ( zapata.HasValue )
                {
                    geo.Puntera = Math.Max( 0, b0 - zapata.Value.i );
                    geo.Talon = Math.Max( 0, zapata.Value.d - b1 );
                }
                if ( dentella.HasValue )
                {
                    geo.DentellonDesde = dentella.Value.i - b0;
                    geo.DentellonAncho = dentella.Value.d - dentella.Value.i;
                    geo.DentellonAlto = altoDen;
                }
            }
            else
            {
                // This mirrors the branch above: the free face is b1, and distances are measured
                // leftward from it.
                libre = b1;
                geo.LibreCorona = b1 - c1;
                geo.TierraCorona = b1 - c0;
                if ( zapata.HasValue )
                {
                    geo.Puntera = Math.Max( 0, zapata.Value.d - b1 );
                    geo.Talon = Math.Max( 0, b0 - zapata.Value.i );
                }
                if ( dentella.HasValue )
                {
                    geo.DentellonDesde = b1 - dentella.Value.d;
                    geo.DentellonAncho = dentella.Value.d - dentella.Value.i;
                    geo.DentellonAlto = altoDen;
                }
            }
            if ( !zapata.HasValue )
            {
                geo.Puntera = 0;
                geo.Talon = 0;
            }

            // Cero carries the level that heights are measured from (the footing top when there is
            // a footing), and SignoTierra carries the chosen side as ±1.
            return new SeccionLeida
            {
                Geometria = geo,
                SignoTierra = tierra,
                LibreBase = libre,
                Cero = desplante,
                LadoPorZapata = porZapata,
            };
        }
    }
}

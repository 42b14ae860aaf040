/*
 * Tiles a face region with catalogue panels. Each cell's bounding rectangle is covered by crossing
 * two lists of spans from RepartoModular, one along the table axis and one along the height axis.
 * On non-rectangular cells, each panel is clipped to the cell outline, and panels left only partly
 * inside become custom-size pieces. Orientation comes from the options or from ConvieneTumbar, a
 * last filter drops slivers under 1 cm on either side, and Peso estimates weight from area, the
 * catalogue's kg/m² and a factor per piece type.
 */
namespace MelmeBex.Models.EncofraMetal
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// Teselado de una región 2D mixta con los paneles del catálogo.
    /// DOS métodos:
    ///
    ///   * Completo – panel entero + compensador de remate; si la cara va
    ///     tumbada, se intercambian los ejes.
    ///   * Modular  – repartos exactos, piezas de catálogo y compensadores estándar.
    /// </summary>
    public static class MosaicoMetal
    {
        /// <summary>
        /// Used by the final filter in Teselar on both the width and the height.
        /// </summary>
        public const double ANCHO_MINIMO = 0.01; // 1 cm – nunca una astilla

        /// <summary>True si conviene girar el panel. Resuelve el catálogo.</summary>
        public static bool ConvieneTumbar(double altoCara, FamiliaCatalogo f)
            => altoCara <= f.AnchosM.Max() + 1e-6
            && altoCara < f.AltosM.Min() * 2 + 1e-6;

        public static List<PanelPlan> Teselar(Region2D region, OpcionesMosaico o)
        {
            var piezas = new List<PanelPlan>();
            // Returns an empty list, never null, for a missing or empty region.
            if (region == null || region.Vacia) return piezas;

            FamiliaCatalogo f = o.Familia;
            // A null Tumbados means automatic, judged on the region's full V extent rather than on
            // each cell.
            bool tumbados = o.Tumbados ?? ConvieneTumbar(region.VMax - region.VMin, f);

            foreach (var celda in region.Celdas(!tumbados))
            {
                // Every cell is first covered by its bounding box; for rectangular cells that
                // cover is already exact.
                var cubre = CubrirRectangulo(celda.MinU, celda.MinV, celda.MaxU, celda.MaxV, o, tumbados);
                if (celda.Rectangular)
                {
                    piezas.AddRange(cubre);
                    continue;
                }

                // Diagonales: esquinas de panel que SOBRAN -> cola metalica
                foreach (var p in cubre)
                {
                    // Corners in a consistent loop order so the rectangle is a valid polygon for
                    // clipping.
                    var esq = new List<Point2D>
                    {
                        new Point2D(p.U0, p.V0), new Point2D(p.U1, p.V0),
                        new Point2D(p.U1, p.V1), new Point2D(p.U0, p.V1),
                    };
                    // Fewer than three points after clipping means the panel has no overlapping
                    // area and is dropped.
                    var recorte = Region2D.Recortar(esq, celda.Contorno);
                    if (recorte.Count < 3) continue;

                    double area = Math.Abs(Region2D.AreaConSigno(recorte));
                    // Drops overlaps smaller than a 2 cm × 2 cm square.
                    if (area < 0.0004) continue; // <0.02 m2

                    // Only a panel that loses more than 1e-5 of its area becomes a custom piece;
                    // its bounds shrink to the clipped polygon's box and the polygon is kept as
                    // its outline.
                    if (area < p.Ancho * p.Alto - 1e-5)
                    {
                        p.Contorno = recorte;
                        p.Pieza = PiezaMetal.PanelAMedida;
                        p.U0 = recorte.Min(x => x.X);
                        p.U1 = recorte.Max(x => x.X);
                        p.V0 = recorte.Min(x => x.Y);
                        p.V1 = recorte.Max(x => x.Y);
                    }
                    // Panels that are fully inside are added unchanged with their planned piece
                    // type.
                    piezas.Add(p);
                }
            }

            // Limpieza final de astillas minimas
            return piezas.Where(p => p.Ancho >= ANCHO_MINIMO && p.Alto >= ANCHO_MINIMO).ToList();
        }

        /// <summary>
        /// Cubre un rectangulo alineado con los ejes, en el modelado que pida
        /// <paramref name="o"/> (Completo/Modular) y, si tumbados, con los dos
        /// directores intercambiados (completo de largo x compensador de alto / estandar de
        /// largo x estandar de alto desde V=0 hacia arriba).
        /// </summary>
        public static List<PanelPlan> CubrirRectangulo(
            double u0,
            double v0,
            double u1,
            double v1,
            OpcionesMosaico o,
            bool tumbados)
        {
            FamiliaCatalogo f = o.Familia;
            var piezas = new List<PanelPlan>();

            double ancho = u1 - u0, alto = v1 - v0;
            // A rectangle thinner than 1e-4 on either side yields no pieces.
            if (ancho < 1e-4 || alto < 1e-4) return piezas;

            // Director de la tabla: el ancho del panel manda en U
            double largoCara = tumbados ? alto : ancho; // eje de la tabla
            // When laid flat the axes swap: a 3.0 × 0.6 rectangle gives largoCara 0.6 and altoCara
            // 3.0.
            double altoCara  = tumbados ? ancho : alto;  // eje de los casetones

            List<Tramo> tramosTabla, tramosAltura;
            // Whole panels: with Bandejas the table axis uses at least 2.50 and the height axis
            // uses CompletoMaxLargoM whatever the orientation; otherwise the two maximum sizes
            // swap with the orientation.
            if (o.Sistema == SistemaMetal.PanelCompleto)
            {
                // BANDEJAS: la unidad modular y de modelado es la plataforma, no el panel.
                // Si hay varias bandejas apiladas, el alto de modelado es la altura del
                // conjunto (`CompletoMaxAltoM`).
                double anchoTabla  = o.Bandejas ? Math.Max(f.CompletoMaxAltoM, 2.50)
                                                : (tumbados ? f.CompletoMaxAltoM : f.CompletoMaxLargoM);
                double anchoAltura = o.Bandejas ? f.CompletoMaxLargoM
                                                : (tumbados ? f.CompletoMaxLargoM : f.CompletoMaxAltoM);
                tramosTabla  = RepartoModular.Completo(largoCara, anchoTabla);
                tramosAltura = RepartoModular.Completo(altoCara, anchoAltura);
            }
            else
            {
                // BANDEJAS: reparto a la plataforma.
                double[] anchos = o.Bandejas ? f.BandejaAnchosM : f.AnchosM;
                double[] altos  = o.Bandejas ? f.BandejaLargosM : f.AltosM;
                double maxComp  = f.CompensadorMaxM;
                // The compensator limit on the height axis is raised to at least the smallest
                // height; for example, a maxComp of 0.3 with a smallest height of 0.6 gives 0.6.
                double minAlto  = altos.Min();
                tramosTabla  = RepartoModular.Repartir(largoCara, anchos, maxComp);
                tramosAltura = RepartoModular.Repartir(altoCara, altos,
                                                      Math.Max(maxComp, minAlto));
            }

            // Cada tramo de la tabla x cada tramo del alto = una pieza en ejes U/V
            foreach (var tl in tramosTabla)
                foreach (var ta in tramosAltura)
                {
                    // Spans are offsets from the rectangle's origin, so n table spans and m height
                    // spans give n × m pieces. Laid flat, the height spans go on U and the table
                    // spans go on V.
                    PanelPlan p = !tumbados
                        ? new PanelPlan { U0 = u0 + tl.Desde, U1 = u0 + tl.Hasta,
                                          V0 = v0 + ta.Desde, V1 = v0 + ta.Hasta }
                        : new PanelPlan { U0 = u0 + ta.Desde, U1 = u0 + ta.Hasta,
                                          V0 = v0 + tl.Desde, V1 = v0 + tl.Hasta,
                                          Tumbado = true };

                    // The whole-panel system decides the piece type first; in the modular system,
                    // a compensator span on either axis makes the piece a compensator.
                    if (o.Sistema == SistemaMetal.PanelCompleto)
                        p.Pieza = o.Bandejas ? PiezaMetal.Mesa : PiezaMetal.Panel;
                    else if (tl.Compensador || ta.Compensador)
                        p.Pieza = PiezaMetal.Compensador;
                    else
                        p.Pieza = o.Bandejas ? PiezaMetal.Bandeja : PiezaMetal.Panel;

                    piezas.Add(p);
                }
            return piezas;
        }

        /// <summary>Peso aproximado (catalogo, no inventado) para la lista de medicion.</summary>
        public static double Peso(PanelPlan p, FamiliaCatalogo f)
            => p.Area * f.KgM2 * (p.Pieza == PiezaMetal.Compensador ? 1.25 :
                                  p.Pieza == PiezaMetal.PanelAMedida ? 1.05 :
                                  p.Pieza == PiezaMetal.Mesa ? 1.6 : 1.0);
    }
}

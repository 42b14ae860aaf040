/*
 * Describes one panel placed on a face as an axis-aligned box in the face's local (u, v) plane,
 * optionally carrying a polygon contour for a remnant that is not rectangular. It also defines the
 * options that choose the catalogue family, the assembly system, the panel orientation and the use
 * of trays for the tiling. Area uses the contour when there is one and the box otherwise; Medida
 * swaps width and height for lying panels and formats them through CatalogoMetal.Medida.
 */
using System;
using System.Collections.Generic;

namespace MelmeBex.Models.EncofraMetal
{
    /// <summary>
    /// Un panel del mosaico, en coordenadas locales del plano de la cara.
    ///
    /// El plano son dos ejes ortonormales H (u) y V (v). Un panel se describe con
    /// el borde de su caja: U0 sobre H, V0 sobre V, y su medida en la cara.
    /// </summary>
    public sealed class PanelPlan
    {
        /// <summary>
        /// A new plan counts as a standard panel unless the caller sets another piece.
        /// </summary>
        public PiezaMetal Pieza { get; set; } = PiezaMetal.Panel;

        /// <summary>Borde inferior-izquierdo y derecho-superior de la caja.</summary>
        public double U0 { get; set; }
        public double V0 { get; set; }
        public double U1 { get; set; }
        public double V1 { get; set; }

        /// <summary>Verdadero cuando la caja se pidió tumbada: ancho sobre V y alto sobre H.</summary>
        public bool Tumbado { get; set; }

        /// <summary>Contorno del remanente en el plano de la cara; null cuando la pieza es rectangular.</summary>
        public List<Point2D> Contorno { get; set; }

        /// <summary>
        /// Width and height are plain differences and are not clamped, so a box with U1 below U0
        /// reports a negative width.
        /// </summary>
        public double Ancho => U1 - U0;
        public double Alto => V1 - V0;

        /// <summary>
        /// With a contour, the area is the absolute value of the signed polygon area, so clockwise
        /// and counter-clockwise contours give the same result. Without one it is the box, for
        /// example 0.60 x 2.40 = 1.44.
        /// </summary>
        public double Area => Contorno != null ? Math.Abs(Region2D.AreaConSigno(Contorno)) : Ancho * Alto;

        /// <summary>
        /// Medida legible para el nombre: ancho x alto en metros, intercambiados
        /// cuando la caja está tumbada.
        /// </summary>
        public string Medida
        {
            // Example: a lying box from U 0 to 2.40 and V 0 to 0.60 reads "0.60 x 2.40", the same
            // label as the upright panel.
            get => CatalogoMetal.Medida(Tumbado ? Alto : Ancho, Tumbado ? Ancho : Alto);
        }

        public override string ToString()
        {
            // Unlike Medida, this format call uses the current culture, so on a comma-decimal
            // locale the corner coordinates print with commas. Coordinates show up to three
            // decimals.
            return string.Format("{0} {1} @({2:0.###},{3:0.###})", Pieza, Medida, U0, V0);
        }
    }

    /// <summary>Opciones visibles del mosaico para la familia que se use.</summary>
    public sealed class OpcionesMosaico
    {
        /// <summary>Catálogo del fabricante al que corresponden las medidas.</summary>
        public FamiliaCatalogo Familia { get; set; } = CatalogoMetal.Panelon;

        /// <summary>Sistema de armado de la pieza compuesta.</summary>
        public SistemaMetal Sistema { get; set; } = SistemaMetal.Modular;

        /// <summary>Verdadero para paneles tumbados, falso para verticales, nulo para combinados.</summary>
        public bool? Tumbados { get; set; }

        /// <summary>Verdadero para usar bandejas en los remates.</summary>
        public bool Bandejas { get; set; }
    }
}

/*
 * Describes one slab filler piece: its key and names, plan size, available heights, topping and
 * joist widths, hollow cells, grooves, shape and display colour. AlturaParaLosa picks the piece
 * height for a slab thickness, and EspesorLosaPara turns a height back into a slab thickness;
 * CatalogoLadrillo chains the two to rank pieces. The derived properties read the settable fields
 * on every access, so editing a field changes them at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MelmeBex.Models.Ladrillo
{
    /// <summary>
    /// Pieza aligerante de losa: ladrillo, bovedilla, bloque o casetón.
    /// </summary>
    public sealed class TipoLadrillo
    {
        /// <summary>
        /// La mayor altura disponible que cabe bajo la torta de compresión; si no cabe
        /// ninguna, la menor.
        /// </summary>
        public double AlturaParaLosa(double espesorLosaM)
        {
            // A piece with no heights returns 0, which EspesorLosaPara turns into a slab made of
            // the topping alone.
            if (AlturasM == null || AlturasM.Count == 0) return 0;
            double disponible = espesorLosaM - TortaM;
            // la más grande que cabe;
            // la más chica cuando no cabe ninguna
            var caben = AlturasM.Where(h => h <= disponible + 1E-06).ToList();
            // Example with heights 0.12, 0.15, 0.20, 0.25 and topping 0.05: a 0.20 slab leaves
            // 0.15, so 0.15 is chosen, and the 1e-6 tolerance absorbs rounding in 0.20 − 0.05. A
            // 0.15 slab leaves 0.10, so nothing fits and the smallest height, 0.12, is returned.
            // Max and Min do not depend on the list's order.
            return caben.Count > 0 ? caben.Max() : AlturasM.Min();
        }

        /// <summary>
        /// This is the inverse of AlturaParaLosa, piece height plus topping; for example, 0.15 with
        /// a 0.05 topping gives 0.20.
        /// </summary>
        public double EspesorLosaPara(double alturaM) => alturaM + TortaM;

        /// <summary>
        /// Peso de la pieza, kg, por su volumen exterior y la densidad.
        /// </summary>
        public double PesoKg(double largoM, double anchoM, double alturaM)
            => largoM * anchoM * alturaM * DensidadKgM3;

        /// <summary>
        /// String formatting of a piece yields its display name.
        /// </summary>
        public override string ToString() => Nombre;

        /// <summary>
        /// Identificador del ladrillo.
        /// </summary>
        public string Clave { get; set; } = "";
        public string Nombre { get; set; } = "";
        public string Material { get; set; } = "";

        /// <summary>
        /// Alturas disponibles, de menor a mayor.
        /// </summary>
        public List<double> AlturasM { get; set; } = new List<double>();

        /// <summary>
        /// Espesor de la torta de compresión.
        /// </summary>
        public double TortaM { get; set; } = 0.05;

        /// <summary>
        /// Ancho de la vigueta.
        /// </summary>
        public double ViguetaM { get; set; } = 0.10;

        /// <summary>
        /// Densidad para la estimación de peso, kg/m³.
        /// </summary>
        public double DensidadKgM3 { get; set; } = 900;

        /// <summary>
        /// Pared de bovedilla/casetón, m.
        /// </summary>
        public double TabiqueM { get; set; } = 0.012;

        /// <summary>
        /// Espesor de la piel exterior, m.
        /// </summary>
        public double PielM { get; set; }

        /// <summary>
        /// Escala de textura.
        /// </summary>
        public double TexturaM { get; set; }

        /// <summary>
        /// Color plano (RGB).
        /// </summary>
        public int ColorR { get; set; } = 170;
        public int ColorG { get; set; } = 170;
        public int ColorB { get; set; } = 170;
        /// <summary>
        /// An empty Region leaves the region part out of Etiqueta.
        /// </summary>
        public string Region { get; set; } = "";

        /// <summary>
        /// Nombres de las apariencias de material preferidas.
        /// </summary>
        public string[] Apariencias { get; set; } = Array.Empty<string>();

        /// <summary>
        /// Largo de la planta.
        /// </summary>
        public double LargoM { get; set; } = 0;

        /// <summary>
        /// Ancho de la planta.
        /// </summary>
        public double AnchoM { get; set; } = 0;

        /// <summary>
        /// Celdas huecas de la pieza (a lo ancho × a lo alto).
        /// </summary>
        public int CeldasAncho { get; set; } = 0;
        public int CeldasAlto { get; set; } = 0;

        /// <summary>
        /// Ranuras por celda en la cara y ranuras en el costado.
        /// </summary>
        public int RanurasPorCelda { get; set; } = 0;
        public int RanurasLado { get; set; } = 0;

        /// <summary>
        /// Sección de las ranuras.
        /// </summary>
        public double RanuraAnchoM { get; set; } = 0.0025;
        public double RanuraProfM { get; set; } = 0.0020;

        /// <summary>
        /// Ranuras totales en la cara y en el costado.
        /// </summary>
        public int RanurasCara => RanurasPorCelda * System.Math.Max(1, CeldasAncho);
        /// <summary>
        /// Max(1, …) counts one cell when a count is zero, so a solid piece can still carry one set
        /// of grooves. LT_ARCILLA gives 5 × 4 = 20 face grooves and 5 × 2 = 10 side grooves.
        /// </summary>
        public int RanurasCostado => RanurasLado * System.Math.Max(1, CeldasAlto);

        /// <summary>
        /// A piece is hollow only when both cell counts are positive and the wall is thicker than 1
        /// mm, so the 0.012 default wall alone does not make it hollow.
        /// </summary>
        public bool EsHueco => CeldasAncho > 0 && CeldasAlto > 0 && TabiqueM > 0.001;

        /// <summary>
        /// Grooves need a width above 1 mm and a depth above 0.5 mm; the defaults of 2.5 mm and 2.0
        /// mm both pass.
        /// </summary>
        public bool TieneRanuras => (RanurasPorCelda > 0 || RanurasLado > 0) && RanuraAnchoM > 0.001 && RanuraProfM > 0.0005;

        // ▓▓▓▓▓ FORMAS ▓▓▓▓▓
        public string Forma { get; set; } = "";
        /// <summary>
        /// A positive flange width also steers FormaReal whenever Forma does not parse.
        /// </summary>
        public double AlaAnchoM { get; set; } = 0;
        public double AlaAltoM { get; set; } = 0;
        public double RadioAristaM { get; set; } = 0.003;
        public double RadioCeldaM { get; set; } = 0.004;

        /// <summary>
        /// Forma is parsed case-insensitively; when it is empty or unrecognised, a flange makes the
        /// shape Bovedilla, hollow cells make it Bloque, and anything else is Caseton. Recuperable
        /// is reached only through Forma, and only that shape makes Cortable false.
        /// </summary>
        public FormaAligerante FormaReal =>
            (System.Enum.TryParse(Forma, true, out FormaAligerante f)) ? f
            : AlaAnchoM > 0 ? FormaAligerante.Bovedilla
            : EsHueco ? FormaAligerante.Bloque
            : FormaAligerante.Caseton;

        /// <summary>
        /// Si la pieza se puede cortar; la recuperable no.
        /// </summary>
        public bool Cortable => FormaReal != FormaAligerante.Recuperable;

        /// <summary>
        /// Rótulo para el usuario, con región y medidas en planta.
        /// </summary>
        public string Etiqueta => $"{Nombre}{(Region.Length > 0 ? " · " + Region : "")}  —  {System.Math.Max(LargoM, AnchoM) * 100:F0}×{System.Math.Min(LargoM, AnchoM) * 100:F0} cm";

        /// <summary>
        /// System.Text.Json builds catalogue entries through this public parameterless constructor
        /// and then sets each property found in the file. Properties missing from the file keep the
        /// initializer defaults above.
        /// </summary>
        public TipoLadrillo()
        {
        }
    }
}

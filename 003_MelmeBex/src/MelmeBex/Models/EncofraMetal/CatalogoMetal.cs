/*
 * Holds the nominal dimensions of four metal panel families as static FamiliaCatalogo instances
 * and maps piece and module enums to stable string keys. De picks one family by enum value and
 * falls back to Panelon; Todas lists all four. Clave and ClaveModulo give keys for pieces and
 * modules, EsDeContacto separates pieces that touch concrete from accessories, and Medida formats
 * the width-by-height label that PanelPlan uses. Every property of FamiliaCatalogo has a public
 * setter, so the four static instances are shared mutable objects: a change made through one
 * reference is seen by every caller of De, Todas or the default OpcionesMosaico.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace MelmeBex.Models.EncofraMetal
{
    /// <summary>
    /// Una familia del encofrado metálico con sus medidas nominales.
    /// Las dimensiones vienen del catálogo del fabricante, no se calculan.
    /// </summary>
    public sealed class FamiliaCatalogo
    {
        /// <summary>
        /// EsAluminio and UneConCunas are computed from this value alone. For these flags to be
        /// correct, it must match the family whose data the instance holds.
        /// </summary>
        public FamiliaPanel Familia { get; set; }
        /// <summary>
        /// Defaults to an empty string instead of null, so callers can concatenate or compare it
        /// without a null check.
        /// </summary>
        public string Nombre { get; set; } = string.Empty;

        /// <summary>Espesor de la chapa, en metros.</summary>
        public double ChapaM { get; set; }
        /// <summary>Vuelo del fondo, en metros.</summary>
        public double FondoM { get; set; }
        /// <summary>Alto útil del perfil, en metros.</summary>
        public double PerfilM { get; set; }

        /// <summary>Anchos de panel estándar, en metros. Lo que sobra se completa con compensador.</summary>
        public double[] AnchosM { get; set; } = Array.Empty<double>();
        /// <summary>Alturas estándar, en metros.</summary>
        public double[] AltosM { get; set; } = Array.Empty<double>();

        /// <summary>Ancho máximo del compensador, en metros.</summary>
        public double CompensadorMaxM { get; set; }
        /// <summary>Paño mínimo de la esquina interior, en metros.</summary>
        public double EsquinaInteriorM { get; set; }
        /// <summary>Paso de los nervios intermedios, en metros.</summary>
        public double PasoNervioM { get; set; }
        /// <summary>Presión admisible del catálogo, en kPa.</summary>
        public double PresionAdmKPa { get; set; }

        /// <summary>Peso, en kg por metro cuadrado.</summary>
        public double KgM2 { get; set; }
        /// <summary>Densidad del material, en kg por metro cúbico.</summary>
        public double DensidadKgM3 { get; set; }

        /// <summary>Largo máximo de un panel completo.</summary>
        public double CompletoMaxLargoM { get; set; }
        /// <summary>Alto máximo de un panel completo.</summary>
        public double CompletoMaxAltoM { get; set; }

        /// <summary>Anchos de bandeja estándar, en metros.</summary>
        public double[] BandejaAnchosM { get; set; } = Array.Empty<double>();
        /// <summary>Largos de bandeja estándar, en metros.</summary>
        public double[] BandejaLargosM { get; set; } = Array.Empty<double>();

        /// <summary>Verdadero cuando el panel es de platina.</summary>
        public bool Platina { get; set; }

        /// <summary>Paso de las ranuras de platina, en metros.</summary>
        public double PasoRanuraM { get; set; } = 0.100;

        /// <summary>Verdadero cuando el panel es de aluminio.</summary>
        public bool EsAluminio => Familia == FamiliaPanel.Aluminio;
        /// <summary>Verdadero cuando la familia une sus bandejas con cuñas.</summary>
        public bool UneConCunas => Familia != FamiliaPanel.Panelon;

        /// <summary>
        /// Total thickness in metres, computed as sheet plus back depth. Examples: Panelon gives
        /// 0.003 + 0.100 = 0.103, Ligero gives 0.002 + 0.050 = 0.052, Aluminio gives 0.069 and
        /// Manuportable 0.066. PerfilM is not part of it.
        /// </summary>
        public double Espesor => ChapaM + FondoM;
    }

    /// <summary>
    /// Catálogo del encofrado metálico: cuatro familias con sus medidas nominales.
    /// </summary>
    public static class CatalogoMetal
    {
        /// <summary>Factor de milímetros a metros.</summary>
        public const double MM = 0.001;

        /// <summary>Serie ligera de 2 mm.</summary>
        public static readonly FamiliaCatalogo Ligero = new FamiliaCatalogo
        {
            Familia = FamiliaPanel.Ligero,
            Nombre = "Serie ligera 2 mm",
            ChapaM = 0.002,
            FondoM = 0.050,
            PerfilM = 0.003,
            AnchosM = new[] { 0.70, 0.60, 0.50, 0.45, 0.40, 0.35, 0.30, 0.25, 0.20 },
            AltosM = new[] { 3.00, 2.70, 2.50, 1.50, 1.00, 0.50 },
            CompensadorMaxM = 0.150,
            EsquinaInteriorM = 0.150,
            PasoNervioM = 0.250,
            PresionAdmKPa = 40.0,
            KgM2 = 26.0,
            DensidadKgM3 = 7850,
            CompletoMaxLargoM = 3.00,
            CompletoMaxAltoM = 3.00,
            BandejaAnchosM = new[] { 0.50 },
            BandejaLargosM = new[] { 2.00, 1.50, 1.00, 0.50 },
        };

        /// <summary>Panelón de 100 mm.</summary>
        public static readonly FamiliaCatalogo Panelon = new FamiliaCatalogo
        {
            Familia = FamiliaPanel.Panelon,
            Nombre = "Panelón 100 mm",
            ChapaM = 0.003,
            FondoM = 0.100,
            PerfilM = 0.005,
            AnchosM = new[] { 1.00, 0.90, 0.60, 0.50, 0.45, 0.40, 0.30, 0.20 },
            AltosM = new[] { 3.00, 2.70, 1.80, 1.50, 1.00, 0.50 },
            CompensadorMaxM = 0.200,
            EsquinaInteriorM = 0.200,
            PasoNervioM = 0.300,
            PresionAdmKPa = 70.0,
            KgM2 = 58.0,
            DensidadKgM3 = 7850,
            CompletoMaxLargoM = 7.50,
            CompletoMaxAltoM = 3.60,
            BandejaAnchosM = new[] { 0.60, 0.50 },
            BandejaLargosM = new[] { 2.00, 1.50, 1.00, 0.50 },
        };

        /// <summary>Aluminio de 65 mm.</summary>
        public static readonly FamiliaCatalogo Aluminio = new FamiliaCatalogo
        {
            Familia = FamiliaPanel.Aluminio,
            Nombre = "Aluminio 65 mm",
            ChapaM = 0.004,
            FondoM = 0.065,
            PerfilM = 0.006,
            AnchosM = new[] { 0.60, 0.50, 0.45, 0.40, 0.35, 0.30, 0.25, 0.20, 0.15, 0.10 },
            AltosM = new[] { 2.70, 2.40, 1.20, 0.90, 0.60, 0.30 },
            CompensadorMaxM = 0.100,
            EsquinaInteriorM = 0.100,
            PasoNervioM = 0.300,
            PresionAdmKPa = 60.0,
            KgM2 = 21.0,
            DensidadKgM3 = 2700,
            CompletoMaxLargoM = 6.00,
            CompletoMaxAltoM = 3.00,
            BandejaAnchosM = new[] { 0.60, 0.50, 0.40, 0.30 },
            BandejaLargosM = new[] { 1.20, 0.90, 0.60 },
        };

        /// <summary>Manuportable 100 % metálico, de platina.</summary>
        public static readonly FamiliaCatalogo Manuportable = new FamiliaCatalogo
        {
            Familia = FamiliaPanel.Manuportable,
            Nombre = "Manuportable 100 % metálico",
            ChapaM = 0.0025,
            FondoM = 0.0635,
            PerfilM = 0.00635,
            AnchosM = new[] { 0.60, 0.55, 0.50, 0.45, 0.40, 0.35, 0.30, 0.25, 0.20, 0.15, 0.10 },
            AltosM = new[] { 2.40, 1.80, 1.20, 0.90, 0.60 },
            CompensadorMaxM = 0.100,
            EsquinaInteriorM = 0.100,
            PasoNervioM = 0.300,
            PresionAdmKPa = 49.0,
            KgM2 = 37.0,
            DensidadKgM3 = 7850,
            CompletoMaxLargoM = 2.40,
            CompletoMaxAltoM = 2.40,
            BandejaAnchosM = new[] { 0.60, 0.50, 0.40, 0.30 },
            BandejaLargosM = new[] { 1.80, 1.20, 0.90, 0.60 },
            Platina = true,
        };

        /// <summary>Catálogo de una familia.</summary>
        public static FamiliaCatalogo De(FamiliaPanel familia)
        {
            // Panelon itself, and any value not listed (including an undefined cast value), return
            // Panelon. The shared static instance is returned, not a new object.
            switch (familia)
            {
                case FamiliaPanel.Ligero: return Ligero;
                case FamiliaPanel.Aluminio: return Aluminio;
                case FamiliaPanel.Manuportable: return Manuportable;
                default: return Panelon;
            }
        }

        /// <summary>
        /// A new array is built on every call. Its order (Ligero, Panelon, Aluminio, Manuportable)
        /// follows the field declarations, not the order of the switch in De.
        /// </summary>
        public static IEnumerable<FamiliaCatalogo> Todas() => new[] { Ligero, Panelon, Aluminio, Manuportable };

        /// <summary>Clave estable de la pieza, para el cómputo individualizado.</summary>
        public static string Clave(PiezaMetal p)
        {
            // Keys are uppercase with underscores and independent of the enum member names; for
            // example, Fuste maps to "FUSTE_CIRCULAR" and Cuna to "CUNA_BULON". Any value not
            // listed gets "PIEZA".
            switch (p)
            {
                case PiezaMetal.Panel: return "PANEL";
                case PiezaMetal.Compensador: return "COMPENSADOR";
                case PiezaMetal.PanelAMedida: return "PANEL_A_MEDIDA";
                case PiezaMetal.EsquinaInterior: return "ESQUINA_INTERIOR";
                case PiezaMetal.EsquinaExterior: return "ESQUINA_EXTERIOR";
                case PiezaMetal.Bandeja: return "BANDEJA";
                case PiezaMetal.Mesa: return "MESA";
                case PiezaMetal.Tabica: return "TABICA";
                case PiezaMetal.Costado: return "COSTADO";
                case PiezaMetal.Fuste: return "FUSTE_CIRCULAR";
                case PiezaMetal.Mordaza: return "MORDAZA";
                case PiezaMetal.Cuna: return "CUNA_BULON";
                case PiezaMetal.Barra: return "BARRA_ANCLAJE";
                case PiezaMetal.Tubo: return "TUBO_PVC";
                case PiezaMetal.Cono: return "CONO";
                case PiezaMetal.Tuerca: return "TUERCA_PLACA";
                case PiezaMetal.Correa: return "CORREA_ALINEACION";
                case PiezaMetal.Yugo: return "YUGO";
                case PiezaMetal.Aplomador: return "PUNTAL_APLOMADOR";
                case PiezaMetal.Puntal: return "PUNTAL";
                case PiezaMetal.Cabezal: return "CABEZAL";
                case PiezaMetal.Portasopanda: return "PORTASOPANDA";
                case PiezaMetal.Sopanda: return "SOPANDA";
                case PiezaMetal.Escuadra: return "ESCUADRA";
                case PiezaMetal.Estaca: return "ESTACA_METALICA";
                case PiezaMetal.Separador: return "SEPARADOR";
                case PiezaMetal.Zanca: return "ZANCA";
                case PiezaMetal.Brida: return "BRIDA";
                case PiezaMetal.Perno: return "PERNO";
                default: return "PIEZA";
            }
        }

        /// <summary>
        /// Verdadero para las piezas de contacto con el concreto; los accesorios
        /// y la esquina exterior no lo son.
        /// </summary>
        public static bool EsDeContacto(PiezaMetal p)
        {
            // Each listed case falls through to a single return true. EsquinaExterior and all
            // hardware, such as clamps, wedges, ties and props, reach the default branch and
            // return false, as does any value not listed.
            switch (p)
            {
                case PiezaMetal.Panel:
                case PiezaMetal.Compensador:
                case PiezaMetal.PanelAMedida:
                case PiezaMetal.EsquinaInterior:
                case PiezaMetal.Bandeja:
                case PiezaMetal.Mesa:
                case PiezaMetal.Tabica:
                case PiezaMetal.Costado:
                case PiezaMetal.Fuste:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>Clave del sólido del módulo del catálogo.</summary>
        public static string ClaveModulo(ModuloMetal m)
        {
            // The default branch covers the sobrecimiento module and also any value not listed, so
            // an unknown module is keyed as METAL_SOBRECIMIENTO.
            switch (m)
            {
                case ModuloMetal.Zapata: return "METAL_ZAPATA";
                case ModuloMetal.Columna: return "METAL_COLUMNA";
                case ModuloMetal.Viga: return "METAL_VIGA";
                case ModuloMetal.Losa: return "METAL_LOSA";
                case ModuloMetal.Muro: return "METAL_MURO";
                case ModuloMetal.Escalera: return "METAL_ESCALERA";
                case ModuloMetal.Rampa: return "METAL_RAMPA";
                case ModuloMetal.VigaCimentacion: return "METAL_VIGA_CIMENTACION";
                default: return "METAL_SOBRECIMIENTO";
            }
        }

        /// <summary>Módulos del catálogo, en el orden de la enumeración.</summary>
        public static IEnumerable<ModuloMetal> Modulos()
        {
            // Enum.GetValues returns the members sorted by their underlying value, so a member
            // added to ModuloMetal appears here without any change. Each call builds a new
            // sequence.
            return Enum.GetValues(typeof(ModuloMetal)).Cast<ModuloMetal>();
        }

        /// <summary>Medida del catálogo en metros, con su separador de cultura invariante.</summary>
        public static string Medida(double anchoM, double altoM)
        {
            // The invariant culture keeps the dot as decimal separator whatever the machine locale
            // is, and both values always show two decimals. For example, (0.6, 2.4) gives "0.60 x
            // 2.40".
            return string.Format(CultureInfo.InvariantCulture, "{0:0.00} x {1:0.00}", anchoM, altoM);
        }
    }
}

/*
 * Holds the data and colours for a spreadsheet sheet header. ColorRgb stores an 8-bit colour and
 * can print it as hex or tell whether it is light. EncabezadoHoja gathers the header texts and
 * exposes them as two label/value lists of four rows each. PaletaHoja fixes the font and cell
 * colours, and PaletaNiveles picks a level's accent colour from one fixed list, by index or by a
 * hash of the level name.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace MelmeBex.Models.Cuantificacion
{
    /// <summary>
    /// Color RGB de 8 bits por canal.
    /// </summary>
    public readonly struct ColorRgb
    {
        public byte R { get; }
        public byte G { get; }
        public byte B { get; }

        public ColorRgb(byte r, byte g, byte b)
        {
            R = r;
            G = g;
            B = b;
        }

        /// <summary>
        /// Lower-case hex: (31, 115, 115) gives #1f7373.
        /// </summary>
        public string ToHex() => string.Format("#{0:x2}{1:x2}{2:x2}", R, G, B);

        /// <summary>
        /// Weighted luminance with weights 0.299, 0.587 and 0.114 must exceed 0.6 to count as
        /// light. White gives 1.0, while TituloFondo gives about 0.35 and is dark.
        /// </summary>
        public bool EsClaro => (0.299 * R + 0.587 * G + 0.114 * B) / 255d > 0.6;
    }

    /// <summary>
    /// Datos del encabezado de una hoja de metrados.
    /// </summary>
    public sealed class EncabezadoHoja
    {
        /// <summary>
        /// Matches the four label/value pairs each list below returns.
        /// </summary>
        public const int FilasMetadatos = 4;
        public const int IndiceCeldaAcento = 0;

        public string Titulo { get; set; } = string.Empty;
        public string Empresa { get; set; } = "EVVILIN";
        public string LogoPath { get; set; } = string.Empty;
        public string Proyecto { get; set; } = string.Empty;
        public string Propietario { get; set; } = string.Empty;
        public string Ubicacion { get; set; } = string.Empty;
        public string Partida { get; set; } = string.Empty;
        public string HojaNumero { get; set; } = string.Empty;
        public string Fecha { get; set; } = string.Empty;
        public string RealizadoPor { get; set; } = string.Empty;
        public string RevisadoPor { get; set; } = string.Empty;
        public ColorRgb AcentoNivel { get; set; } = PaletaNiveles.PorDefecto;

        /// <summary>
        /// Checks the disk on every read, so a moved or deleted logo makes this false.
        /// </summary>
        public bool TieneLogo => !string.IsNullOrWhiteSpace(LogoPath) && File.Exists(LogoPath);

        /// <summary>
        /// Builds a new array on every read, replacing null fields with empty strings.
        /// </summary>
        public IReadOnlyList<(string, string)> ParesIzquierda => new[]
        {
            ("PROYECTO:", Proyecto ?? string.Empty),
            ("PROPIETARIO:", Propietario ?? string.Empty),
            ("UBICACION:", Ubicacion ?? string.Empty),
            ("PARTIDA:", Partida ?? string.Empty)
        };

        public IReadOnlyList<(string, string)> ParesDerecha => new[]
        {
            ("HOJA NO:", HojaNumero ?? string.Empty),
            ("FECHA:", Fecha ?? string.Empty),
            ("REALIZADO POR:", RealizadoPor ?? string.Empty),
            ("REVISADO POR:", RevisadoPor ?? string.Empty)
        };
    }

    /// <summary>
    /// Colores y fuente de las hojas exportadas.
    /// </summary>
    public static class PaletaHoja
    {
        public const string Fuente = "Calibri";
        public static readonly ColorRgb TituloFondo = new ColorRgb(31, 115, 115);
        public static readonly ColorRgb TituloTexto = new ColorRgb(255, 255, 255);
        public static readonly ColorRgb EtiquetaFondo = new ColorRgb(198, 231, 232);
        public static readonly ColorRgb EtiquetaTexto = new ColorRgb(29, 29, 31);
        public static readonly ColorRgb ValorFondo = new ColorRgb(255, 255, 255);
        public static readonly ColorRgb ValorTexto = new ColorRgb(29, 29, 31);
        public static readonly ColorRgb Borde = new ColorRgb(142, 142, 147);
        public static readonly ColorRgb TotalFondo = new ColorRgb(255, 255, 255);
    }

    /// <summary>
    /// Color de acento por nivel, por índice o por nombre.
    /// </summary>
    public static class PaletaNiveles
    {
        /// <summary>
        /// Same colour as the first palette entry, so index 0 and the default look alike.
        /// </summary>
        public static readonly ColorRgb PorDefecto = new ColorRgb(37, 158, 238);

        private static readonly ColorRgb[] Colores =
        {
            new ColorRgb(37, 158, 238),
            new ColorRgb(240, 138, 122),
            new ColorRgb(238, 159, 224),
            new ColorRgb(169, 169, 222),
            new ColorRgb(255, 214, 120),
            new ColorRgb(148, 216, 168),
            new ColorRgb(200, 180, 240),
            new ColorRgb(150, 200, 240)
        };

        public static ColorRgb PorIndice(int indiceNivel)
        {
            // Negative indexes, such as -1, get the default colour.
            if (indiceNivel < 0) return PorDefecto;
            // Indexes wrap round the eight colours, so 9 gives the second one.
            return Colores[indiceNivel % Colores.Length];
        }

        public static ColorRgb PorNombre(string nombreNivel)
        {
            if (string.IsNullOrWhiteSpace(nombreNivel)) return PorDefecto;

            // Polynomial hash of the trimmed, upper-cased name, so case and surrounding spaces do
            // not change the colour; in an unchecked context overflow wraps round.
            int hash = 17;
            string nombre = nombreNivel.Trim().ToUpperInvariant();
            foreach (char letra in nombre)
                hash = hash * 31 + letra;
            // Math.Abs throws on int.MinValue, so that value is mapped to index 0.
            return Colores[(hash == int.MinValue ? 0 : Math.Abs(hash)) % Colores.Length];
        }
    }
}

/*
 * Carries one finish item's descriptive text and measured quantities as plain settable properties,
 * with nullable reference checking on, so only the room and the quality note may be null.
 */
#nullable enable
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace MelmeBex.UI.Views
{
    public class AcabadoItemDto
    {
        public long ElementoId { get; set; }
        /// <summary>
        /// Text properties start empty rather than null, so readers can use them without null
        /// checks.
        /// </summary>
        public string Nombre { get; set; } = string.Empty;
        public string TipoAcabado { get; set; } = string.Empty;
        public string TipoRevit { get; set; } = string.Empty;
        public string? Ambiente { get; set; }
        public string Material { get; set; } = string.Empty;
        public string Superficie { get; set; } = string.Empty;
        public string Nivel { get; set; } = string.Empty;
        public string Origen { get; set; } = string.Empty;
        /// <summary>
        /// Measured values default to zero when a caller never assigns them.
        /// </summary>
        public double Espesor { get; set; }
        public double Largo { get; set; }
        public double Alto { get; set; }
        public double Perimetro { get; set; }
        public double Area { get; set; }
        public double Volumen { get; set; }
        public string? NotaCalidad { get; set; }
        public string CodigoS10 { get; set; } = string.Empty;
        /// <summary>
        /// Defaults to "Modelo" unless a caller sets another quantity source.
        /// </summary>
        public string FuenteCantidad { get; set; } = "Modelo";
    }
}

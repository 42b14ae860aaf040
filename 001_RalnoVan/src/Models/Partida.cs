/*
 * A budget line item, with the text keys and display label built from its fields, and the snapshot
 * that collects loaded items with counts of where they and their prices came from.
 */
using System;
using System.Collections.Generic;
using RalnoVan;

namespace RalnoVan.Models
{
    /// <summary>
    /// Una línea del presupuesto, viva o del catálogo.
    /// </summary>
    public sealed class Partida
    {
        public string Codigo { get; set; } = string.Empty;

        /// <summary>Línea descriptiva, sin código.</summary>
        public string Descripcion { get; set; } = string.Empty;

        /// <summary>Unidad, cuando la lleva.</summary>
        public string Unidad { get; set; } = string.Empty;

        /// <summary>Cadena de rótulos.</summary>
        public string[] Ruta { get; set; } = Array.Empty<string>();

        /// <summary>La misma cadena, normalizada.</summary>
        public string[] RutaNorm { get; set; } = Array.Empty<string>();

        public string RutaCorta { get; set; } = string.Empty;
        public string Base { get; set; } = string.Empty;
        public string Rama { get; set; } = string.Empty;

        public PartidaOrigen Origen { get; set; }
        /// <summary>
        /// Precio unitario de la partida. null cuando no hay precio válido.
        /// </summary>
        public double? PrecioUnitario { get; set; }

        /// <summary>
        /// El metrado que ya trae la plantilla.
        /// </summary>
        public double MetradoExcel { get; set; }

        /// <summary>
        /// Empty for zero or negative values; positive ones use the "N2" format of the current
        /// culture, e.g. 1234.5 becomes "1,234.50" under an English culture.
        /// </summary>
        public string MetradoExcelTexto =>
            MetradoExcel > 0 ? MetradoExcel.ToString("N2") : string.Empty;

        /// <summary>
        /// Joins Base and Codigo, so the same code under two bases stays distinct: Base "HU",
        /// Codigo "01.02" gives "HU|01.02".
        /// </summary>
        public string Clave => Base + "|" + Codigo;

        /// <summary>
        /// The "HU " prefix is added for Base "HU" in any casing. It is followed by the code, two
        /// spaces and RutaCorta, or Descripcion when RutaCorta is empty, e.g. "HU 01.02  Muros".
        /// </summary>
        public string Etiqueta =>
            (string.Equals(Base, "HU", StringComparison.OrdinalIgnoreCase) ? "HU " : string.Empty)
            + Codigo + "  "
            + (RutaCorta.Length > 0 ? RutaCorta : Descripcion);

        /// <summary>
        /// Returns Etiqueta, so lists that show a Partida directly display its label.
        /// </summary>
        public override string ToString() => Etiqueta;
    }

    public sealed class PartidaSnapshot
    {
        /// <summary>
        /// When Disponible is false, Motivo holds the reason.
        /// </summary>
        public bool Disponible { get; set; }
        public string Motivo { get; set; } = string.Empty;
        public string OrigenTexto { get; set; } = string.Empty;
        public List<Partida> Partidas { get; set; } = new();

        // De dónde salieron los datos y qué precios trajeron.
        public bool ExcelEnVivo { get; set; }
        public string RutaLibro { get; set; } = string.Empty;
        public int DesdeExcel { get; set; }
        public int DesdeCatalogo { get; set; }
        public int ConPrecio { get; set; }
        /// <summary>De esos con precio, cuántos salieron del propio libro.</summary>
        public int PreciosDelLibro { get; set; }

        /// <summary>Hojas sin unidad resoluble.</summary>
        public List<string> HojasSinUnidad { get; set; } = new();
    }
}

/*
 * Plain containers for a scan result: the element and category totals and the duration of one
 * scan, then per-discipline counts, the CategoriaConfig list, and an error flag with its message.
 */
using System.Collections.Generic;

namespace MelmeBex.Models.Cuantificacion
{
    /// <summary>
    /// Versión serializable del resultado del escaneo.
    /// </summary>
    public class ScanResultDto
    {
        public int TotalElementos { get; set; }
        public int TotalCategorias { get; set; }
        public double DuracionMs { get; set; }
        public List<DisciplinaScanDto> Disciplinas { get; set; } = new List<DisciplinaScanDto>();
    }

    public class DisciplinaScanDto
    {
        public DisciplinaType Tipo { get; set; }
        public string Nombre { get; set; } = string.Empty;
        public int TotalElementos { get; set; }
        public int TotalTipos { get; set; }
        /// <summary>
        /// Lists start empty rather than null, so a fresh object can be iterated without a null
        /// check.
        /// </summary>
        public List<CategoriaConfig> Categorias { get; set; } = new List<CategoriaConfig>();
        public bool TieneErrores { get; set; }
        public string MensajeError { get; set; } = string.Empty;
    }
}

/*
 * Holds every setting needed to build one quantity table: its name and category, discipline, field
 * list, whether totals are shown and a name prefix. It also carries project and reviewer metadata
 * for the title block and a few options the dialog fills in. It has no behaviour of its own. Every
 * string starts empty and the field list starts as a new empty list, so readers never meet null
 * unless a caller assigns it.
 */
using System.Collections.Generic;

namespace MelmeBex.Models.Cuantificacion
{
    /// <summary>
    /// Representa la configuración completa de una tabla de cuantificación.
    /// Incluye metadatos del proyecto para el cajetín.
    /// </summary>
    public class ScheduleConfig
    {
        public string NombreTabla { get; set; } = string.Empty;
        public string Categoria { get; set; } = string.Empty;
        public DisciplinaType Disciplina { get; set; }
        /// <summary>
        /// Numeric category id kept beside the text Categoria; nothing here keeps the two in
        /// agreement, so whoever fills one must set the other.
        /// </summary>
        public int BuiltInCategoryId { get; set; }
        public List<CampoConfig> Campos { get; set; } = new List<CampoConfig>();
        public bool IncluirTotales { get; set; } = true;
        /// <summary>
        /// Starts as "TC", and IncluirTotales starts true, so a config created without options
        /// keeps both unless the caller clears them.
        /// </summary>
        public string Prefijo { get; set; } = "TC";

        // Propiedad adicional para filtros de Revit (opcional)
        public string FiltroRevit { get; set; } = string.Empty;

        // --- METADATOS DEL PROYECTO (para cajetín si se crea vista) ---
        public string Empresa { get; set; } = string.Empty;
        public string Cliente { get; set; } = string.Empty;
        public string HojaNumero { get; set; } = string.Empty;
        public string CodigoProyecto { get; set; } = string.Empty;
        public string Partida { get; set; } = string.Empty; // "Metrado de [Partida]"
        public string PartidaCodigo { get; set; } = string.Empty; // Código de la partida (metrados).
        public string PartidaDescripcion { get; set; } = string.Empty; // Descripción de la partida (metrados).
        // Unidad de los metrados de la partida (cuando la hoja viene de metrados), para redondear sus cantidades.
        public string Unidad { get; set; } = string.Empty;

        public string Especialista { get; set; } = string.Empty;
        public string RevisadoPor { get; set; } = string.Empty;
        public string AprobadoPor { get; set; } = string.Empty;
        public string Revision { get; set; } = string.Empty;
        public string Ubicacion { get; set; } = string.Empty;
        public string FaseProyecto { get; set; } = string.Empty;
        public string NormaMedicion { get; set; } = string.Empty;
        public string LogoPath { get; set; } = string.Empty; // Ruta opcional para el logo del cajetín

        // --- PROPIEDADES PARA EL DIALOG ---
        public string NivelFiltro { get; set; } = string.Empty;
        public string PlantillaVista { get; set; } = string.Empty;

        // Resumen por vista: una fila con los totales por categoría de la vista, según la disciplina.
        public bool Resumen { get; set; } = false;
    }
}

/*
 * What a full export carries per discipline and per category: the category's item, its fields,
 * and the header and rows ScheduleDataExtractor reads from the model.
 */
using System.Collections.Generic;

namespace MelmeBex.Models.Cuantificacion
{
    public sealed class DisciplinaExportData
    {
        public DisciplinaType Tipo { get; set; }
        public string Nombre { get; set; } = string.Empty;
        /// <summary>
        /// ColorHex has no initializer, so it stays null until set, unlike the empty-string
        /// defaults around it.
        /// </summary>
        public string ColorHex { get; set; }
        public int TotalElementos { get; set; }
        public List<CategoriaExportData> Categorias { get; set; } = new List<CategoriaExportData>();

        /// <summary>Band colour of a discipline in the workbook summary.</summary>
        public static string GetColorHex(DisciplinaType tipo) => tipo switch
        {
            DisciplinaType.Arquitectura => "#007AFF",
            DisciplinaType.Estructura => "#8E8E93",
            DisciplinaType.Mecanica => "#FF9500",
            DisciplinaType.Sanitarias => "#5AC8FA",
            DisciplinaType.Electricas => "#FFCC00",
            DisciplinaType.Comunicaciones => "#AF52DE",
            DisciplinaType.ContraIncendio => "#FF3B30",
            DisciplinaType.Paisajismo => "#34C759",
            _ => "#1C1C1E"
        };
    }

    public sealed class CategoriaExportData
    {
        public string Nombre { get; set; } = string.Empty;
        public string NombreTabla { get; set; } = string.Empty;
        public int BuiltInCategoryId { get; set; }
        /// <summary>
        /// MetradoPartida returns this count as the quantity of a count item when no configured
        /// field carries the count magnitude.
        /// </summary>
        public int TotalElementos { get; set; }
        public int TotalTipos { get; set; }
        public string FiltroRevit { get; set; } = string.Empty;
        /// <summary>
        /// Partida() copies these three into a new PartidaInfo on each call, so edits to the
        /// returned object do not change this category.
        /// </summary>
        public string PartidaCodigo { get; set; } = string.Empty;
        public string PartidaDescripcion { get; set; } = string.Empty;
        public string Unidad { get; set; } = string.Empty;
        public long ScheduleId { get; set; }
        /// <summary>
        /// MetradoPartida uses a field's index here as the cell index in every row, so
        /// CamposConfig[i] must describe column i of Filas.
        /// </summary>
        public List<CampoConfig> CamposConfig { get; set; } = new List<CampoConfig>();

        /// <summary>
        /// Both lists are get-only, so callers fill them in place and cannot replace them.
        /// </summary>
        public List<string> Encabezados { get; } = new List<string>();
        /// <summary>
        /// A row shorter than the chosen column, or a cell without a number, is skipped when
        /// MetradoPartida sums the column.
        /// </summary>
        public List<List<CeldaExport>> Filas { get; } = new List<List<CeldaExport>>();
        public string MaterialDetectado { get; set; } = string.Empty;

        /// <summary>The category's item as the request carries it.</summary>
        public PartidaInfo Partida() => new PartidaInfo { Codigo = PartidaCodigo, Descripcion = PartidaDescripcion, Unidad = Unidad };
    }
}

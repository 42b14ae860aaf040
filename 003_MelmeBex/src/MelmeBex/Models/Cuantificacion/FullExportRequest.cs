/*
 * Carries everything one full export needs: the target file, the header texts, the level filter,
 * and the discipline and pipe rows. FilaTuberiaExport is one row of the pipe summary.
 */
using System;
using System.Collections.Generic;

namespace MelmeBex.Models.Cuantificacion
{
    /// <summary>
    /// Datos de una exportación completa de metrados.
    /// </summary>
    public class FullExportRequest
    {
        public bool Resumen { get; set; }
        public string RutaArchivo { get; set; } = string.Empty;
        public string NombreProyecto { get; set; } = string.Empty;
        public string Empresa { get; set; } = "EVVILIN";
        public string Cliente { get; set; } = string.Empty;
        public string HojaNumero { get; set; } = string.Empty;
        public string Partida { get; set; } = string.Empty;
        public string Codigo { get; set; } = string.Empty;
        public string Prefijo { get; set; } = "TELVIVIO";
        /// <summary>
        /// Defaults to the local time at which the request object is created.
        /// </summary>
        public DateTime Fecha { get; set; } = DateTime.Now;
        public string LogoPath { get; set; } = string.Empty;
        public string Especialista { get; set; } = string.Empty;
        public string Ubicacion { get; set; } = string.Empty;
        public string FaseProyecto { get; set; } = string.Empty;
        public string RevisadoPor { get; set; } = string.Empty;
        public string AprobadoPor { get; set; } = string.Empty;
        public string Revision { get; set; } = string.Empty;
        public string NormaMedicion { get; set; } = string.Empty;
        public string NivelFiltro { get; set; } = string.Empty;
        /// <summary>
        /// -1 means no level index, and PaletaNiveles.PorIndice returns the default accent for it.
        /// </summary>
        public int NivelIndice { get; set; } = -1;
        public List<DisciplinaExportData> Disciplinas { get; set; } = new List<DisciplinaExportData>();
        public List<FilaTuberiaExport> Tuberias { get; set; } = new List<FilaTuberiaExport>();
    }

    /// <summary>
    /// Fila del resumen de tuberías exportado.
    /// </summary>
    public sealed class FilaTuberiaExport
    {
        public int Elementos { get; set; }
        public double Longitud { get; set; }
        public string Sistema { get; set; } = string.Empty;
        public string Categoria { get; set; } = string.Empty;
        public string Diametro { get; set; } = string.Empty;
        public string Nivel { get; set; } = string.Empty;
        public string Riesgo { get; set; } = string.Empty;
        public string Partida { get; set; } = string.Empty;
    }
}

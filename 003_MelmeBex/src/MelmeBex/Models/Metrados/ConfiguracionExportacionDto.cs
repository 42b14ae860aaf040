/*
 * What an export is asked for: target file and format, the project's title-block data (company,
 * client, signatures, logos, revision), and which sections and items the report takes.
 */
using System;
using System.Collections.Generic;

namespace MelmeBex.Models.Metrados
{
    public class ConfiguracionExportacionDto
    {
        public string RutaArchivo { get; set; } = string.Empty;
        public string FormatoExportacion { get; set; } = string.Empty;

        public string NombreProyecto { get; set; } = string.Empty;
        public string CodigoProyecto { get; set; } = string.Empty;
        public string Empresa { get; set; } = string.Empty;
        public string Cliente { get; set; } = string.Empty;
        public string Ubicacion { get; set; } = string.Empty;
        public string LogoPath { get; set; } = string.Empty;
        public string LogoClientePath { get; set; } = string.Empty;
        public string RenderPath { get; set; } = string.Empty;
        public string VistaModelo { get; set; } = string.Empty;
        public string ArchivoRvt { get; set; } = string.Empty;
        public string Normativa { get; set; } = string.Empty;
        public string Revision { get; set; } = string.Empty;
        public string VersionDocumento { get; set; } = string.Empty;
        public string VersionS10 { get; set; } = string.Empty;
        /// <summary>
        /// Both dates take the local time at which the object is created, not the time of export.
        /// </summary>
        public DateTime Fecha { get; set; } = DateTime.Now;
        /// <summary>
        /// Unlike Fecha, this one is nullable, so a caller can clear it.
        /// </summary>
        public DateTime? FechaExtraccion { get; set; } = DateTime.Now;

        public string ElaboradoPor { get; set; } = string.Empty;
        public string Revisado { get; set; } = string.Empty;
        public string Aprobado { get; set; } = string.Empty;
        /// <summary>
        /// The three job-title fields have no initializer and start null, while the other strings
        /// start empty.
        /// </summary>
        public string CargoElaborado { get; set; }
        public string CargoRevisado { get; set; }
        public string CargoAprobado { get; set; }

        /// <summary>
        /// Every section flag starts false, so a new instance asks for none of these sections until
        /// a caller turns them on.
        /// </summary>
        public bool IncluirResumen { get; set; }
        public bool IncluirGraficos { get; set; }
        public bool IncluirFormulas { get; set; }
        public bool AgruparPorNivel { get; set; }
        public bool IncluirCaratula { get; set; }
        public bool IncluirIndice { get; set; }
        public bool IncluirFirma { get; set; }
        public bool IncluirSubpartidas { get; set; }
        public bool MapeoAutomatico { get; set; }
        /// <summary>
        /// The list starts empty rather than null, so callers can add item codes without creating
        /// it first.
        /// </summary>
        public List<string> PartidasIncluidas { get; set; } = new List<string>();
    }
}

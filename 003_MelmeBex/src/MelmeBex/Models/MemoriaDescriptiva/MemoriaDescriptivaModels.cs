/*
 * Holds everything the report generation reads. MemoriaModel carries the project data, a regional
 * snapshot and the discipline list. MemoriaConfig carries the chosen disciplines, output path,
 * language and which sections to include.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MelmeBex.Models.MemoriaDescriptiva;

public sealed class MemoriaModel
{
    public MemoriaProjectData Proyecto { get; set; } = new();
    public RegionSnapshot Region { get; set; } = new();
    public List<EspecialidadData> Especialidades { get; set; } = new();
    /// <summary>
    /// Re-evaluated on every enumeration, so it follows later changes to Especialidades and skips
    /// any entry whose TieneElementos is false.
    /// </summary>
    public IEnumerable<EspecialidadData> EspecialidadesConDatos =>
        Especialidades.Where(e => e.TieneElementos);
    /// <summary>
    /// Set to local time when the model is constructed, not when a report is written.
    /// </summary>
    public DateTime FechaExtraccion { get; set; } = DateTime.Now;
    public string ArchivoModelo { get; set; } = "";
}

public sealed class RegionSnapshot
{
    /// <summary>
    /// Defaults describe Peru with metric units, so an unset snapshot yields Peruvian currency, tax
    /// and culture.
    /// </summary>
    public string CountryCode { get; set; } = "PE";
    public string CountryName { get; set; } = "Perú";
    public string CurrencyCode { get; set; } = "PEN";
    public string CurrencySymbol { get; set; } = "S/";
    public string UnitVolume { get; set; } = "m³";
    public string UnitArea { get; set; } = "m²";
    public string UnitLength { get; set; } = "ml";
    public string TaxName { get; set; } = "IGV";
    public string CultureName { get; set; } = "es-PE";
}

public sealed class MemoriaConfig
{
    public HashSet<DocumentDiscipline> DisciplinasSeleccionadas { get; set; } = new();
    public string? OutputPath { get; set; }
    public string LanguageCode { get; set; } = "es";
    public bool IncluirNormativa { get; set; } = true;
    public bool IncluirConclusiones { get; set; } = true;
    public bool IncluirIndice { get; set; } = true;
}

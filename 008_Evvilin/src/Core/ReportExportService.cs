/*
 * Turns model-check results and reinforcing-bar summaries into complete report strings in plain
 * text, CSV or HTML, and builds the path a report file is saved to. Each generator fills a
 * StringBuilder line by line and returns the whole text. None of them writes to disk. The only
 * shared state is the injected document service, which the text and HTML generators read for the
 * project name. The CSV generators do not read it, so they are static and pass free-text fields
 * through Sanitize so that field separators and line breaks inside values cannot break the row
 * layout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Net;
using App.Resources;
using Evvilin.Structural.Models.StructuralIntelligence;

namespace Core;

public sealed partial class ReportExportService : IReportExportService
{
    /// <summary>
    /// Read-only after construction; only NombreProyecto is used, so reports can still be built
    /// when no document is loaded and the service's fallback title appears.
    /// </summary>
    private readonly IRevitDocumentService _docService;

    public ReportExportService(IRevitDocumentService docService)
    {
        _docService = docService;
    }

    #region Generadores de Texto

    /// <summary>
    /// Writes a header with the operation in upper case, the project, start time and duration in
    /// seconds, then the counts line, then the findings grouped by category.
    /// </summary>
    private string GenerarReporteIntelligenceTexto(ResultadoIntelligence resultado)
    {
        var sb = new StringBuilder();
        sb.AppendLine('═' + ResourceStrings.GetString357());
        sb.AppendLine($"{ResourceStrings.GetString358()}{resultado.Operacion.ToUpper()}");
        sb.AppendLine($"{ResourceStrings.GetString359()}{_docService.NombreProyecto}");
        sb.AppendLine($"{ResourceStrings.GetString360()}{resultado.FechaInicio.ToString(ResourceStrings.GetString70())}");
        sb.AppendLine($"{ResourceStrings.GetString361()}{resultado.Duracion.TotalSeconds.ToString(ResourceStrings.GetString58())}{ResourceStrings.GetString362()}");
        sb.AppendLine(ResourceStrings.GetString357());
        sb.AppendLine();

        sb.AppendLine($"{ResourceStrings.GetString363()}{resultado.TotalElementosProcesados}");
        sb.AppendLine($"{ResourceStrings.GetString364()}{resultado.Errores}{ResourceStrings.GetString365()}{resultado.Advertencias}{ResourceStrings.GetString366()}{resultado.Infos}");
        sb.AppendLine();

        // Agrupar hallazgos por categoría
        var grupos = resultado.Hallazgos.GroupBy(h => h.CategoriaTexto);
        // GroupBy keeps categories in the order they first appear and findings in their original
        // order within each group, so the report follows the order of resultado.Hallazgos.
        foreach (var grupo in grupos)
        {
            sb.AppendLine($"{ResourceStrings.GetString367()}{grupo.Key}{ResourceStrings.GetString368()}");
            foreach(var hallazgo in grupo)
            {
                 sb.AppendLine($"{ResourceStrings.GetString81()}{hallazgo.SeveridadTexto}{ResourceStrings.GetString84()}{hallazgo.Mensaje}");
                 // Name, location and recommendation are optional; a null or empty value skips its
                 // line instead of printing an empty label.
                 if (!string.IsNullOrEmpty(hallazgo.NombreElemento))
                     sb.AppendLine($"{ResourceStrings.GetString369()}{hallazgo.NombreElemento}");
                 if (!string.IsNullOrEmpty(hallazgo.Ubicacion))
                     sb.AppendLine($"{ResourceStrings.GetString370()}{hallazgo.Ubicacion}");
                 if (!string.IsNullOrEmpty(hallazgo.Recomendacion))
                     sb.AppendLine($"{ResourceStrings.GetString371()}{hallazgo.Recomendacion}");
                 // Blank line separates consecutive findings.
                 sb.AppendLine();
            }
        }
        
        // Closing banner is shared with the rebar text report.
        sb.AppendLine(ResourceStrings.GetString357());
        sb.AppendLine(ResourceStrings.GetString372());
        return sb.ToString();
    }

    /// <summary>
    /// Builds a fixed-width table with one row per diameter and a grand-total row, then an optional
    /// per-host section. Totals are summed here from the rows, not taken from the input.
    /// </summary>
    private string GenerarReporteArmaduraTexto(
        List<ResumenArmaduraDto> resumen,
        List<ArmaduraPorHostDto>? porHost)
    {
        var sb = new StringBuilder();
        sb.AppendLine(ResourceStrings.GetString357());
        sb.AppendLine(ResourceStrings.GetString373());
        sb.AppendLine($"{ResourceStrings.GetString359()}{_docService.NombreProyecto}");
        // Stamped with generation time, unlike the model-check report, which uses the operation's
        // start time.
        sb.AppendLine($"{ResourceStrings.GetString360()}{DateTime.Now.ToString(ResourceStrings.GetString70())}");
        sb.AppendLine(ResourceStrings.GetString357());
        sb.AppendLine();

        // Tabla resumen
        sb.AppendLine(ResourceStrings.GetString374());
        // Negative alignment pads each header to a fixed width, left-aligned, so that data rows
        // using the same widths line up below it.
        sb.AppendLine($"{ResourceStrings.GetString375(),-12}{ResourceStrings.GetString376()}{ResourceStrings.GetString377(),-10}{ResourceStrings.GetString376()}{ResourceStrings.GetString378(),-14}{ResourceStrings.GetString376()}{ResourceStrings.GetString379(),-8}{ResourceStrings.GetString376()}{ResourceStrings.GetString380(),-12}");
        // 56 equals the column widths 12+10+14+8+12; the separator strings between columns are not
        // counted.
        sb.AppendLine(new string('─', 56));
        // Running totals over the rows, e.g. rows of 10 bars at 25.5 kg and 4 bars at 12.0 kg give
        // 14 bars and 37.5 kg.
        double pesoTotalGeneral = 0;
        int cantTotalGeneral = 0;

        foreach (var item in resumen)
        {
            sb.AppendLine($"{item.DiametroTexto,-12}{ResourceStrings.GetString376()}{item.CantidadBarras,-10}{ResourceStrings.GetString376()}{item.LongitudTexto,-14}{ResourceStrings.GetString376()}{item.PesoPorMetro.ToString(ResourceStrings.GetString229()),-8}{ResourceStrings.GetString376()}{item.PesoTexto,-12}");
            pesoTotalGeneral += item.PesoTotalKg;
            cantTotalGeneral += item.CantidadBarras;
        }
        
        sb.AppendLine(new string('─', 56));
        // Length and weight-per-metre have no meaningful total, so those columns get a filler
        // resource string.
        sb.AppendLine($"{ResourceStrings.GetString381(),-12}{ResourceStrings.GetString376()}{cantTotalGeneral,-10}{ResourceStrings.GetString376()}{ResourceStrings.GetString23(),-14}{ResourceStrings.GetString376()}{ResourceStrings.GetString23(),-8}{ResourceStrings.GetString376()}{pesoTotalGeneral.ToString(ResourceStrings.GetString175())}{ResourceStrings.GetString382()}");
        sb.AppendLine();

        // Detalle por Host si existe
        if (porHost != null && porHost.Count > 0)
        {
            // Section is written only when host data is present and non-empty; a null list and an
            // empty list give the same output.
            sb.AppendLine(ResourceStrings.GetString383());
            foreach (var host in porHost)
            {
                // A host with no level prints a fallback string instead of nothing.
                sb.AppendLine($"{host.NombreHost}{ResourceStrings.GetString384()}{host.CategoriaHost}{ResourceStrings.GetString385()}{host.NivelHost ?? ResourceStrings.GetString318()}");
                sb.AppendLine($"{ResourceStrings.GetString386()}{host.CantidadBarras}{ResourceStrings.GetString387()}{host.PesoTotalKg.ToString(ResourceStrings.GetString175())}{ResourceStrings.GetString382()}");
                foreach (var d in host.DetallePorDiametro)
                {
                    sb.AppendLine($"{d.DiametroTexto}{ResourceStrings.GetString78()}{d.CantidadBarras}{ResourceStrings.GetString388()}{d.LongitudTexto}{ResourceStrings.GetString389()}{d.PesoTexto}");
                }
                sb.AppendLine();
            }
        }

        sb.AppendLine(ResourceStrings.GetString357());
        sb.AppendLine(ResourceStrings.GetString372());
        return sb.ToString();
    }

    /// <summary>
    /// Writes one header row and one row per finding, ungrouped and in input order. Severity is the
    /// enum value's name, not the display text.
    /// </summary>
    private static string GenerarReporteIntelligenceCSV(ResultadoIntelligence resultado)
    {
        var sb = new StringBuilder();
        sb.AppendLine(ResourceStrings.GetString390());
        
        foreach (var hallazgo in resultado.Hallazgos)
        {
            // Message, element, location and recommendation are user text and go through Sanitize;
            // a null value becomes Sanitize's fallback string.
            sb.AppendLine($"{hallazgo.Severidad}{ResourceStrings.GetString391()}{hallazgo.CategoriaTexto}{ResourceStrings.GetString391()}{Sanitize(hallazgo.Mensaje)}{ResourceStrings.GetString391()}{Sanitize(hallazgo.NombreElemento)}{ResourceStrings.GetString391()}{Sanitize(hallazgo.Ubicacion)}{ResourceStrings.GetString391()}{Sanitize(hallazgo.Recomendacion)}");
        }
        
        return sb.ToString();
    }

    /// <summary>
    /// Writes per-diameter rows with numeric length and weight rather than formatted text, followed
    /// by an optional host table under its own header.
    /// </summary>
    private static string GenerarReporteArmaduraCSV(List<ResumenArmaduraDto> resumen, List<ArmaduraPorHostDto>? porHost)
    {
        var sb = new StringBuilder();
        sb.AppendLine(ResourceStrings.GetString392());
        
        foreach(var item in resumen)
        {
            // LongitudTotalM and PesoTotalKg are written as numbers with resource formats, which
            // keeps the values usable in a spreadsheet.
            sb.AppendLine($"{item.DiametroTexto}{ResourceStrings.GetString391()}{item.CantidadBarras}{ResourceStrings.GetString391()}{item.LongitudTotalM.ToString(ResourceStrings.GetString175())}{ResourceStrings.GetString391()}{item.PesoPorMetro.ToString(ResourceStrings.GetString229())}{ResourceStrings.GetString391()}{item.PesoTotalKg.ToString(ResourceStrings.GetString175())}");
        }

        if (porHost != null && porHost.Count > 0)
        {
            // Empty line separates the two tables within one file.
            sb.AppendLine();
            sb.AppendLine(ResourceStrings.GetString393());
            foreach(var item in porHost)
            {
                // Name, category and level are sanitized. A null NivelHost interpolates as an empty
                // field.
                sb.AppendLine($"{Sanitize(item.NombreHost)}{ResourceStrings.GetString391()}{Sanitize(item.CategoriaHost)}{ResourceStrings.GetString391()}{(string.IsNullOrEmpty(item.NivelHost) ? item.NivelHost : Sanitize(item.NivelHost))}{ResourceStrings.GetString391()}{item.CantidadBarras}{ResourceStrings.GetString391()}{item.PesoTotalKg.ToString(ResourceStrings.GetString175())}");
            }
        }
        
        return sb.ToString();
    }

    /// <summary>
    /// Emits a full HTML page: a head block from resource strings, a summary with project, date and
    /// counts, then one table row per finding in input order.
    /// </summary>
    private string GenerarReporteIntelligenceHTML(ResultadoIntelligence resultado)
    {
        var sb = new StringBuilder();
        sb.AppendLine(ResourceStrings.GetString394());
        sb.AppendLine(ResourceStrings.GetString395());
        sb.AppendLine(ResourceStrings.GetString396());
        sb.AppendLine(ResourceStrings.GetString397());
        sb.AppendLine(ResourceStrings.GetString398());
        sb.AppendLine(ResourceStrings.GetString399());
        sb.AppendLine(ResourceStrings.GetString400());
        sb.AppendLine(ResourceStrings.GetString401());
        sb.AppendLine(ResourceStrings.GetString402());
        sb.AppendLine(ResourceStrings.GetString403());
        sb.AppendLine(ResourceStrings.GetString404());

        sb.AppendLine($"{ResourceStrings.GetString405()}{resultado.Operacion}{ResourceStrings.GetString406()}");
        sb.AppendLine(ResourceStrings.GetString407());
        sb.AppendLine($"{ResourceStrings.GetString408()}{WebUtility.HtmlEncode(_docService.NombreProyecto)}{ResourceStrings.GetString409()}{resultado.FechaInicio.ToString(ResourceStrings.GetString410())}{ResourceStrings.GetString411()}");
        sb.AppendLine($"{ResourceStrings.GetString412()}{resultado.TotalElementosProcesados}{ResourceStrings.GetString413()}{resultado.Errores}{ResourceStrings.GetString414()}{resultado.Advertencias}{ResourceStrings.GetString415()}{resultado.Infos}{ResourceStrings.GetString416()}");

        sb.AppendLine(ResourceStrings.GetString417());
        sb.AppendLine(ResourceStrings.GetString418());
        foreach (var hallazgo in resultado.Hallazgos)
        {
            // Maps Critico, Error and Advertencia to their own class strings. Any other severity
            // falls through to the fourth one.
            string claseCSS = hallazgo.Severidad switch {
                SeveridadValidacion.Critico => ResourceStrings.GetString419(), 
                SeveridadValidacion.Error => ResourceStrings.GetString420(), 
                SeveridadValidacion.Advertencia => ResourceStrings.GetString421(),
                _ => ResourceStrings.GetString422()
            };
            
            // A null element name or recommendation is replaced by a resource string, but an empty
            // one is kept as it is.
            sb.AppendLine($"{ResourceStrings.GetString423()}{claseCSS}{ResourceStrings.GetString424()}{hallazgo.SeveridadTexto}{ResourceStrings.GetString425()}{hallazgo.CategoriaTexto}{ResourceStrings.GetString426()}{ResourceStrings.GetString427()}{WebUtility.HtmlEncode(hallazgo.Mensaje)}{ResourceStrings.GetString425()}{WebUtility.HtmlEncode(hallazgo.NombreElemento) ?? ResourceStrings.GetString23()}{ResourceStrings.GetString425()}{WebUtility.HtmlEncode(hallazgo.Recomendacion) ?? ResourceStrings.GetString23()}{ResourceStrings.GetString428()}");
        }
        sb.AppendLine(ResourceStrings.GetString429());
        sb.AppendLine(ResourceStrings.GetString430());
        sb.AppendLine(ResourceStrings.GetString431());
        return sb.ToString();
    }

    /// <summary>
    /// Returns exactly the HTML output.
    /// </summary>
    private string GenerarReporteIntelligenceMarkdown(ResultadoIntelligence resultado) => GenerarReporteIntelligenceHTML(resultado);

    /// <summary>
    /// Same page layout as the model-check HTML, with different head strings, a per-diameter table
    /// with a total row and an optional host table.
    /// </summary>
    private string GenerarReporteArmaduraHTML(List<ResumenArmaduraDto> resumen, List<ArmaduraPorHostDto>? porHost)
    {
        var sb = new StringBuilder();
        sb.AppendLine(ResourceStrings.GetString394());
        sb.AppendLine(ResourceStrings.GetString395());
        sb.AppendLine(ResourceStrings.GetString396());
        sb.AppendLine(ResourceStrings.GetString432());
        sb.AppendLine(ResourceStrings.GetString398());
        sb.AppendLine(ResourceStrings.GetString399());
        sb.AppendLine(ResourceStrings.GetString400());
        sb.AppendLine(ResourceStrings.GetString401());
        sb.AppendLine(ResourceStrings.GetString433());
        sb.AppendLine(ResourceStrings.GetString404());
        sb.AppendLine(ResourceStrings.GetString434());

        // Date is taken at generation time.
        sb.AppendLine($"{ResourceStrings.GetString408()}{WebUtility.HtmlEncode(_docService.NombreProyecto)}{ResourceStrings.GetString409()}{DateTime.Now.ToString(ResourceStrings.GetString410())}{ResourceStrings.GetString411()}");
        
        sb.AppendLine(ResourceStrings.GetString435());
        sb.AppendLine(ResourceStrings.GetString436());

        double pesoTotalGeneral = 0;
        int cantTotalGeneral = 0;
        // Totals are summed from the rows, as in the text version.
        foreach (var item in resumen)
        {
            sb.AppendLine($"{ResourceStrings.GetString437()}{item.DiametroTexto}{ResourceStrings.GetString425()}{item.CantidadBarras}{ResourceStrings.GetString425()}{item.LongitudTexto}{ResourceStrings.GetString425()}{item.PesoPorMetro.ToString(ResourceStrings.GetString229())}{ResourceStrings.GetString425()}{item.PesoTexto}{ResourceStrings.GetString428()}");
            pesoTotalGeneral += item.PesoTotalKg;
            cantTotalGeneral += item.CantidadBarras;
        }
        sb.AppendLine($"{ResourceStrings.GetString438()}{cantTotalGeneral}{ResourceStrings.GetString439()}{pesoTotalGeneral.ToString(ResourceStrings.GetString175())}{ResourceStrings.GetString440()}");
        sb.AppendLine(ResourceStrings.GetString429());

        if (porHost != null && porHost.Count > 0)
        {
            sb.AppendLine(ResourceStrings.GetString441());
            sb.AppendLine(ResourceStrings.GetString442());
            // Unlike the text and CSV outputs, hosts are sorted by level and then by name. With
            // the default string comparer, hosts with a null level come first.
            foreach (var host in porHost.OrderBy(h => h.NivelHost).ThenBy(h => h.NombreHost))
            {
                sb.AppendLine($"{ResourceStrings.GetString437()}{WebUtility.HtmlEncode(host.NombreHost)}{ResourceStrings.GetString425()}{WebUtility.HtmlEncode(host.CategoriaHost)}{ResourceStrings.GetString425()}{WebUtility.HtmlEncode(host.NivelHost)}{ResourceStrings.GetString425()}{host.CantidadBarras}{ResourceStrings.GetString425()}{host.PesoTotalKg.ToString(ResourceStrings.GetString175())}{ResourceStrings.GetString440()}");
            }
            sb.AppendLine(ResourceStrings.GetString429());
        }

        sb.AppendLine(ResourceStrings.GetString430());
        sb.AppendLine(ResourceStrings.GetString431());
        return sb.ToString();
    }

    #endregion

    #region Sistema de Guardado

    /// <summary>
    /// Builds a path in a fixed subfolder of the user's desktop, using a prefix, baseName, a
    /// DateTime.Now stamp and an extension chosen by format.
    /// </summary>
    private string GetPathParaGuardar(string baseName, FormatoReporte format)
    {
        string carpeta = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), ResourceStrings.GetString187());
        // CreateDirectory does nothing if the folder already exists, so this is safe to call on
        // every save.
        Directory.CreateDirectory(carpeta);

        // CSV and HTML get their own extensions; every other format value gets the default one.
        string ext = format switch { FormatoReporte.CSV => ResourceStrings.GetString443(), FormatoReporte.HTML => ResourceStrings.GetString444(), _ => ResourceStrings.GetString445() };
        return Path.Combine(carpeta, $"{ResourceStrings.GetString446()}{baseName}{ResourceStrings.GetString447()}{DateTime.Now.ToString(ResourceStrings.GetString144())}{ext}");
    }
    
    /// <summary>
    /// Cleans one CSV field: a null or empty input returns a fixed resource string.
    /// </summary>
    private static string Sanitize(string? texto)
    {
        if (string.IsNullOrEmpty(texto)) return ResourceStrings.GetString23();
        // Replaces the field separator with another string so a value cannot add columns, then
        // replaces two further strings with the fallback resource string.
        return texto.Replace(ResourceStrings.GetString391(), ResourceStrings.GetString200()).Replace(ResourceStrings.GetString80(), ResourceStrings.GetString23()).Replace(ResourceStrings.GetString448(), ResourceStrings.GetString23());
    }

    #endregion
}

/*
 * The three exports: each builds its report text in the chosen format with the generators of the
 * main file and writes it to rutaArchivo, or, when no path is given, to GetPathParaGuardar's path.
 * The written path comes back in the result; any failure comes back as a failed Result2.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Evvilin.Structural.Models.StructuralIntelligence;

namespace Core;

public sealed partial class ReportExportService
{
    public Result2<string> ExportarValidacion(ResultadoIntelligence resultado, FormatoReporte formato, string rutaArchivo = null) =>
        Guardar(nameof(ExportarValidacion), formato, rutaArchivo, () => TextoIntelligence(resultado, formato));

    public Result2<string> ExportarQA(ResultadoIntelligence resultado, FormatoReporte formato, string rutaArchivo = null) =>
        Guardar(nameof(ExportarQA), formato, rutaArchivo, () => TextoIntelligence(resultado, formato));

    public Result2<string> ExportarArmaduras(List<ResumenArmaduraDto> resumen, List<ArmaduraPorHostDto> porHost,
        FormatoReporte formato, string rutaArchivo = null) =>
        Guardar(nameof(ExportarArmaduras), formato, rutaArchivo, () => formato switch
        {
            FormatoReporte.CSV => GenerarReporteArmaduraCSV(resumen, porHost),
            FormatoReporte.HTML => GenerarReporteArmaduraHTML(resumen, porHost),
            _ => GenerarReporteArmaduraTexto(resumen, porHost)
        });

    private string TextoIntelligence(ResultadoIntelligence resultado, FormatoReporte formato) => formato switch
    {
        FormatoReporte.CSV => GenerarReporteIntelligenceCSV(resultado),
        FormatoReporte.HTML => GenerarReporteIntelligenceHTML(resultado),
        _ => GenerarReporteIntelligenceTexto(resultado)
    };

    private Result2<string> Guardar(string nombreBase, FormatoReporte formato, string rutaArchivo, Func<string> generar)
    {
        try
        {
            string contenido = generar();
            string ruta = string.IsNullOrEmpty(rutaArchivo) ? GetPathParaGuardar(nombreBase, formato) : rutaArchivo;
            File.WriteAllText(ruta, contenido);
            FileLogger.WriteInfo(ruta);
            return Result2<string>.Success(ruta);
        }
        catch (Exception ex)
        {
            FileLogger.WriteException(ex, nombreBase);
            return Result2<string>.FailureFromException(ex);
        }
    }
}

/*
 * Declares report export for validation, rebar and QA results in one of the FormatoReporte
 * formats. The rebar export takes both summaries produced by the reinforcement service, and the
 * file path is optional.
 */
using System.Collections.Generic;
using Evvilin.Structural.Models.StructuralIntelligence;
using Core;
using Newtonsoft.Json;

namespace Evvilin.Structural.Models.StructuralIntelligence
{
    public interface IReportExportService
    {
        Result2<string> ExportarValidacion(ResultadoIntelligence resultado, FormatoReporte formato, string rutaArchivo = null);
        Result2<string> ExportarArmaduras(List<ResumenArmaduraDto> resumen, List<ArmaduraPorHostDto> porHost,
            FormatoReporte formato, string rutaArchivo = null);
        Result2<string> ExportarQA(ResultadoIntelligence resultado, FormatoReporte formato, string rutaArchivo = null);


    }
}

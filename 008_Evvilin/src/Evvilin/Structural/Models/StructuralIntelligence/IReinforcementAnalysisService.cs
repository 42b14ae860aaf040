/*
 * Declares rebar analysis. ExtraerArmaduras reads the rebar itself and takes no input list. Its
 * output feeds the per-diameter summary, the per-host summary and the total weight calculation.
 */
using System;
using System.Collections.Generic;
using Evvilin.Structural.Models.StructuralIntelligence;
using Core;
using Newtonsoft.Json;

namespace Evvilin.Structural.Models.StructuralIntelligence
{
    public interface IReinforcementAnalysisService
    {
        Result2<List<InfoArmadura>> ExtraerArmaduras(IProgress<ProgresoOperacionDto> progreso = null);
        List<ResumenArmaduraDto> GenerarResumenPorDiametro(List<InfoArmadura> armaduras);
        List<ArmaduraPorHostDto> GenerarResumenPorHost(List<InfoArmadura> armaduras);
        double CalcularPesoTotal(List<InfoArmadura> armaduras);
    }
}

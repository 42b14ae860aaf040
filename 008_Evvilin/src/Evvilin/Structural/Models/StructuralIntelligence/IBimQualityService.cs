/*
 * Declares the BIM quality-check contract. VerificarCalidad runs a whole pass over extracted
 * elements under a QA configuration and can report progress. The four narrower checks each take
 * the same element list and return their findings directly, without a Result2 wrapper.
 */
using System;
using System.Collections.Generic;
using Evvilin.Structural.Models.StructuralIntelligence;
using Core;
using Newtonsoft.Json;

namespace Evvilin.Structural.Models.StructuralIntelligence
{
    public interface IBimQualityService
    {
        Result2<ResultadoIntelligence> VerificarCalidad(List<ElementoEstructural> elementos, ConfiguracionQADto config,
                                                      IProgress<ProgresoOperacionDto> progreso = null);

        List<HallazgoValidacion> VerificarNomenclatura(List<ElementoEstructural> elementos, List<string> prefijosPermitidos);
        List<HallazgoValidacion> VerificarParametros(List<ElementoEstructural> elementos, List<string> parametrosRequeridos);
        List<HallazgoValidacion> DetectarDuplicados(List<ElementoEstructural> elementos);
        List<HallazgoValidacion> VerificarMateriales(List<ElementoEstructural> elementos);
    }
}

/*
 * Declares structural validation. Validar runs a configured pass with optional progress and wraps
 * its result, while the narrower checks return findings directly. The connection and foundation
 * checks each pair two element lists that are split beforehand and take a distance tolerance.
 */
using System;
using System.Collections.Generic;
using Evvilin.Structural.Models.StructuralIntelligence;
using Core;
using Newtonsoft.Json;

namespace Evvilin.Structural.Models.StructuralIntelligence
{
    public interface IStructuralValidationService
    {
        Result2<ResultadoIntelligence> Validar(List<ElementoEstructural> elementos, ConfiguracionValidacionDto config, IProgress<ProgresoOperacionDto> progreso = null);
        List<HallazgoValidacion> ValidarConexionesVigaColumna(List<ElementoEstructural> vigas, List<ElementoEstructural> columnas, double toleranciaFt);
        List<HallazgoValidacion> ValidarColumnasSinFundacion(List<ElementoEstructural> columnas, List<ElementoEstructural> zapatas, double toleranciaFt);
        List<HallazgoValidacion> ValidarDimensionesAnomalas(List<ElementoEstructural> elementos);
        List<HallazgoValidacion> ValidarNivelesIncorrectos(List<ElementoEstructural> elementos);
    }
}

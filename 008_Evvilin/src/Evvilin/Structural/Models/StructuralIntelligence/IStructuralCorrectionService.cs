/*
 * Declares automatic correction of a list of structural elements, returning a correction result
 * inside Result2 and optionally reporting progress.
 */
using System;
using System.Collections.Generic;
using Evvilin.Structural.Models.StructuralIntelligence;
using Core;
using Newtonsoft.Json;

namespace Evvilin.Structural.Models.StructuralIntelligence
{
    public interface IStructuralCorrectionService
    {
        Result2<ResultadoCorreccion> EjecutarCorreccionInteligente(List<ElementoEstructural> elementos, IProgress<ProgresoOperacionDto> progreso = null);
    }
}

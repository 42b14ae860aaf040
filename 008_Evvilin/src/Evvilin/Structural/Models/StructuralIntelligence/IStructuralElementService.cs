/*
 * Declares element extraction from the model: all structural elements, elements filtered by
 * category or by level name, model statistics and the level names. Every call takes no element
 * list and returns a Result2.
 */
using System.Collections.Generic;
using Evvilin.Structural.Models.StructuralIntelligence;
using Core;
using Newtonsoft.Json;

namespace Evvilin.Structural.Models.StructuralIntelligence
{
    public interface IStructuralElementService
    {
        Result2<List<ElementoEstructural>> ObtenerElementosEstructurales();
        Result2<List<ElementoEstructural>> ObtenerPorCategoria(CategoriaEstructural categoria);
        Result2<List<ElementoEstructural>> ObtenerPorNivel(string nombreNivel);
        Result2<EstadisticasModeloDto> ObtenerEstadisticas();
        Result2<List<string>> ObtenerNiveles();
    }
}

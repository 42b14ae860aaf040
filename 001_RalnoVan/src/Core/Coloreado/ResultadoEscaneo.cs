using System.Collections.Generic;

namespace RalnoVan.Core.Coloreado;

/// <summary>
/// Resultado de un escaneo. Categorias y Parametros quedan null cuando el nivel pedido no los
/// rehace; Error vacío significa éxito.
/// </summary>
public sealed class ResultadoEscaneo
{
    public List<CategoriaColoreable>? Categorias { get; set; }
    public long Categoria { get; set; } = -1;
    public List<ParametroColoreable>? Parametros { get; set; }
    public ParametroColoreable? Parametro { get; set; }
    public Heuristico.Escaneo Escaneo { get; set; } = new Heuristico.Escaneo();
    public string Error { get; set; } = string.Empty;
}

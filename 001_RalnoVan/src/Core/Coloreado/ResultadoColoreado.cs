namespace RalnoVan.Core.Coloreado;

/// <summary>
/// Resultado de aplicar colores: elementos pintados, filtros creados, grupos que no admitían
/// filtro y se pintaron por elemento, la vista, y la plantilla que la controla si la hay.
/// </summary>
public sealed class ResultadoColoreado
{
    public int Elementos { get; set; }
    public int Filtros { get; set; }
    public int PorElemento { get; set; }
    public string Vista { get; set; } = string.Empty;
    public string Plantilla { get; set; } = string.Empty;
    public string Error { get; set; } = string.Empty;
}

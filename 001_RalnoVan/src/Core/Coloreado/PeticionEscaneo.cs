namespace RalnoVan.Core.Coloreado;

/// <summary>Lo que la ventana pide escanear; Categoria -1 y Parametro null toman el primero.</summary>
public sealed class PeticionEscaneo
{
    public NivelEscaneo Nivel { get; set; }
    public AlcanceColoreado Alcance { get; set; }
    public long Categoria { get; set; } = -1;
    public string? Parametro { get; set; }
    public bool Rangos { get; set; }
    public int Partes { get; set; } = 5;
}

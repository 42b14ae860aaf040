namespace RalnoVan;

/// <summary>Categoría con elementos en el alcance; el combo muestra su nombre.</summary>
public sealed class CategoriaColoreable
{
    public long Id { get; set; }
    public string Nombre { get; set; } = string.Empty;
    public int Cantidad { get; set; }

    public override string ToString() => Nombre + " (" + Heuristico.Formato.Numero(Cantidad) + ")";
}

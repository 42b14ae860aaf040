namespace RalnoVan;

/// <summary>Parámetro de instancia por el que se puede colorear; la clave es su nombre.</summary>
public sealed class ParametroColoreable
{
    public string Clave { get; set; } = string.Empty;
    public string Nombre { get; set; } = string.Empty;
    /// <summary>Id del parámetro, para las reglas de los filtros de vista.</summary>
    public long ParametroId { get; set; } = -1;
    public bool Numerico { get; set; }

    public override string ToString() => Nombre;
}

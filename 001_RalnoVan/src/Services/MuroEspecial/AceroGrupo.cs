/*
 * Holds the steel settings of one bar group, defaulting to active 12 mm bars at 200 mm centres.
 * Clonar copies it field by field, so a clone shares no mutable state with the original.
 */
namespace RalnoVan.Services.MuroEspecial;

/// <summary>
/// Acero de un grupo de barras del muro: si está activo, el tipo de barra, el diámetro y la separación.
/// </summary>
public sealed class AceroGrupo
{
    public bool Activo { get; set; } = true;
    public string Tipo { get; set; } = "";     // vacío = el de la familia: no se fuerza nada
    public double Diametro { get; set; } = 12;  // mm
    public double Separacion { get; set; } = 200; // mm, entre ejes

    /// <summary>
    /// Copia independiente del grupo. <see cref="object.MemberwiseClone"/> basta: son escalares y una cadena.
    /// </summary>
    public AceroGrupo Clonar() => (AceroGrupo)MemberwiseClone();
}

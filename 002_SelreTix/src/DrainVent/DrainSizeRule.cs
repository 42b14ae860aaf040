/*
 * Holds one row of a distance table: a drain diameter in millimetres and the maximum horizontal
 * run in metres that FilaCriterio returns for it, with its source label alongside.
 */
namespace DrainVent;


/// <summary>
/// Una fila de una tabla de distancias: la máxima distancia que el
/// afluente puede recorrer (medida en horizontal) aguas arriba del stack, en
/// función del diámetro del desagüe.
///
/// <para>
/// El valor sólo depende del diámetro, pero el tipo lleva también la fuente:
/// es lo que deja inspeccionable de dónde ha salido cada número.
/// </para>
/// </summary>
public sealed class DrainSizeRule
{
    /// <summary>
    /// Rows act as lower bounds: a fixture takes the last row whose diameter does not exceed its
    /// own.
    /// </summary>
    public double DiametroDesagueMm { get; set; }
    public double DistanciaMaxM { get; set; }

    /// <summary>
    /// De dónde sale el dato.
    /// </summary>
    public string Fuente { get; set; } = string.Empty;
}

/*
 * Describes a candidate stack for a fixture, with its position, diameter and horizontal run.
 */
namespace DrainVent;

/// <summary>
/// Stack de la red del proyecto candidato para un aparato.
///
/// <para>
/// Lo que se resuelve con ello es el recorrido horizontal de la derivación
/// desde el aparato hasta el stack.
/// </para>
/// </summary>
public sealed class Stack
{
    public long Id { get; set; }
    public string Nombre { get; set; } = string.Empty;
    public Point3 Punto { get; set; }
    public double DiametroMm { get; set; }

    /// <summary>
    /// Arrives already measured from the function passed to Ventilar, so it must be filled before
    /// resolution.
    /// </summary>
    public double RecorridoM { get; set; }
}

/*
 * Describes a nearby opening by its height and category; ApplyRoofAndOpeningLimits adds the
 * opening margin to each height and keeps the highest.
 */
namespace DrainVent;

/// <summary>
/// Una abertura cuyo setback hay que medir contra el venteo propio: ventana,
/// hueco de ventilación u otra toma de aire.
///
/// <para>
/// Cuando hay varias aberturas cerca sólo la más alta cuenta, y por eso aquí
/// van todas y el método elige.
/// </para>
/// </summary>
public sealed class Opening
{
    /// <summary>
    /// Metres, on the same reference as the roof height, since the two are compared directly.
    /// </summary>
    public double CotaM { get; set; }

    /// <summary>De dónde sale la abertura, para inspeccionarlo.</summary>
    public OpeningCategory Origen { get; set; } = OpeningCategory.Ventana;
}

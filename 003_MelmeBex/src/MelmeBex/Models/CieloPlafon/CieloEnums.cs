/*
 * Options for decorative ceiling design: the style category, the role each piece plays, and colour
 * tones for accents, LED light and wood.
 */
namespace MelmeBex.Models.CieloPlafon
{
    public enum CategoriaCielo
    {
        Bandejas = 0,
        Geometrico = 1,
        Circular = 2,
        Madera = 3,
        Calado = 4,
        Luz = 5,
    }

    public enum RolPieza
    {
        Plancha = 0,
        Acento = 1,
        Madera = 2,
        Calado = 3,
        Led = 4,
        Spot = 5,
    }

    /// <summary>
    /// TonoAcento and TonoMadera both have a Nogal, at 2 and 0, so cast between them by name only.
    /// </summary>
    public enum TonoAcento
    {
        Grafito = 0,
        Negro = 1,
        Nogal = 2,
        Mostaza = 3,
        Azul = 4,
        Terracota = 5,
    }

    public enum TonoLed
    {
        Calido = 0,
        Neutro = 1,
        Frio = 2,
        Ambar = 3,
        Azul = 4,
    }

    public enum TonoMadera
    {
        Nogal = 0,
        Roble = 1,
        Cedro = 2,
        Wengue = 3,
    }
}

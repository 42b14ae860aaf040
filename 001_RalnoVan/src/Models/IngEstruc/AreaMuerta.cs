/*
 * Records an area on a slab by its type, measured area and thickness, weight and elevation.
 */
namespace RalnoVan.Models.IngEstruc;

/// <summary>
/// Mampostería o acabado sobre una losa.
/// </summary>
public sealed class AreaMuerta
{
    public int     Id       { get; set; }
    public string  Nombre   { get; set; } = "";
    public TipoDeArea Tipo  { get; set; }

    // Geometría medida del elemento (m², m).
    public double  AreaM2     { get; set; }   // área medida
    public double  EspesorM   { get; set; }   // espesor del acabado/mampostería sobre la losa
    /// <summary>
    /// PesoKN is stored on its own; nothing here derives it from the area or the thickness.
    /// </summary>
    public double  PesoKN     { get; set; }
    public double  Zmm        { get; set; }   // cota (mm) de la zona
}

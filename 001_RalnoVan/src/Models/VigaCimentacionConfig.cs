/*
 * Beam rebar settings whose only change from the base is an initial Cover of 75.
 */
namespace RalnoVan.Models;

public sealed class VigaCimentacionConfig : BeamRebarConfig
{
    // Recubrimiento normado de zapata/cimentación: 75 mm (E.060).
    // Sigue siendo editable en la UI.
    public VigaCimentacionConfig() => Cover = 75;
}

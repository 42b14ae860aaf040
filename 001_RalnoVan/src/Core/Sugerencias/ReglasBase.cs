/*
 * Base detailing rules behind the suggestions (Peruvian concrete code E.060): the minimum clear
 * cover per element type for concrete not exposed to weather or earth, 70 mm for concrete cast
 * against earth (7.7.1), and the minimum
 * stirrup diameter for a longitudinal bar diameter (7.10.5.1).
 */
namespace RalnoVan;

public static class ReglasBase
{
    /// <summary>Recubrimiento mínimo (mm) del tipo de elemento.</summary>
    public static double Recubrimiento(TipoElemento tipo) => tipo switch
    {
        TipoElemento.Viga => 40,
        TipoElemento.Columna => 40,
        TipoElemento.Zapata => 70,
        _ => 20
    };

    /// <summary>
    /// Diámetro mínimo de estribo (mm) para barras longitudinales del diámetro dado: 8 mm hasta
    /// 5/8", 3/8" hasta 1" y 1/2" para barras mayores.
    /// </summary>
    public static double AMm(double diametroLongitudinalMm) =>
        diametroLongitudinalMm <= 15.9 + 1e-6 ? 8.0
        : diametroLongitudinalMm <= 25.4 + 1e-6 ? 9.5
        : 12.7;
}

/*
 * Describes a solid brick by its three dimensions and maps each Colocacion to the dimension that
 * runs along the wall, the one across it and the one upwards.
 */
namespace MelmeBex.Models.SmartBrick;

/// <summary>Geometría de un ladrillo macizo. Modelo de prisma: aristas y esquinas sin radio.</summary>
public sealed class Ladrillo
{
    /// <summary>Largo paralelo al muro colocándolo a soga.</summary>
    public double Largo { get; }

    /// <summary>Profundidad del ladrillo.</summary>
    public double Ancho { get; }

    public double Alto { get; }

    /// <summary>Junta horizontal entre ladrillos.</summary>
    public double JuntaH { get; }

    public Ladrillo(double largo, double ancho, double alto, double juntaH)
    {
        Largo = largo; Ancho = ancho; Alto = alto; JuntaH = juntaH;
    }

    /// <summary>
    /// Each Colocacion picks a permutation of Largo, Ancho and Alto, so the volume never changes;
    /// any value other than Soga, Cabeza or Canto puts Largo upright. Example: a 0.24×0.115×0.053
    /// brick laid Cabeza is 0.115 along the wall, 0.24 thick and 0.053 high.
    /// </summary>
    public double LargoAlong(Colocacion c) => c switch
    {
        Colocacion.Soga => Largo,
        Colocacion.Cabeza => Ancho,
        Colocacion.Canto => Largo,
        _ => Alto
    };

    public double EspesorDe(Colocacion c) => c switch
    {
        Colocacion.Soga => Ancho,
        Colocacion.Cabeza => Largo,
        Colocacion.Canto => Alto,
        _ => Ancho
    };

    public double AltoDe(Colocacion c) => c switch
    {
        Colocacion.Soga => Alto,
        Colocacion.Cabeza => Alto,
        Colocacion.Canto => Ancho,
        _ => Largo
    };
}

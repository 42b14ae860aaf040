/*
 * Turns a storey height and a view intent into the four heights of a plan view's visible range,
 * and checks whether a given range is ordered and fits the storey. Calcular and EsCoherente both
 * replace a storey height of 0.01 or less with the default of 3.0, so they judge the same storey.
 */
using System;

namespace MelmeBex.Models.ViewTemplates;

/// <summary>
/// Cotas del rango visible de una vista de planta, calculadas desde la altura
/// del entrepiso del nivel actual.
///
/// Las cuatro cotas van de la más alta a la más baja
/// (Superior >= Límite de vista >= Corte >= Inferior). El trío que conviene
/// depende de lo que se va a mirar:
///
///   Planta      — corte a 1,2 m, o proporcional en entrepisos bajos.
///   Cimentación — rango bajo el nivel, hasta el fondo indicado.
///   CieloRaso   — rango cercano al techo del entrepiso.
/// </summary>
public static class RangoCalculo
{
    public const double EntrepisoPorDefecto = 3.0;
    public const double FondoPorDefecto = 1.5;

    public const double AlturaDeCorte = 1.2;

    /// <param name="entrepiso">
    /// Distancia al nivel superior. Si no es positiva se toma
    /// <see cref="EntrepisoPorDefecto"/>.
    /// </param>
    /// <param name="haciaAbajo">
    /// Profundidad bajo el nivel. Sólo la cimentación la usa; si no es
    /// positiva se toma <see cref="FondoPorDefecto"/>.
    /// </param>
    public static (double Superior, double LimiteVista, double Corte, double Inferior) Calcular(
        double entrepiso, double haciaAbajo, IntencionDeVista intencion)
    {
        if (entrepiso <= 1e-2) entrepiso = EntrepisoPorDefecto;

        switch (intencion)
        {
            case IntencionDeVista.Cimentacion:
                // Rango por debajo del nivel, hasta la profundidad pedida.
                double h = haciaAbajo > 1e-2 ? haciaAbajo : FondoPorDefecto;
                // Example: haciaAbajo 0 gives h = 1.5 and the range (0.3, -0.05, -1.5, -1.8); the
                // storey height plays no part here.
                return (0.3, -0.05, -h, -(h + 0.3));

            case IntencionDeVista.CieloRaso:
                // El arranque por debajo del cielo raso.
                double arranque = Math.Max(entrepiso - 0.6, entrepiso * 0.75);
                // arranque stays 0.6 m under the ceiling for storeys of 2.4 m or more, and is 75%
                // of the storey below that; a 3.0 m storey gives arranque 2.4 and the range (2.95,
                // 2.4, 1.9, 1.8).
                return (entrepiso - 0.05, arranque, arranque - 0.5, arranque - 0.6);
        }

        // En entrepisos de menos de 2 m el corte estándar se deja en
        // proporción a la altura.
        double corte = entrepiso >= 2.0 ? AlturaDeCorte : Math.Max(entrepiso * 0.55, 0.30);

        // Example: a 3.0 m storey gives (2.9, 1.2, 0, -0.3), and a 1.5 m storey gives corte 0.825
        // and Superior 1.4; Superior is kept at least 0.1 above the value returned as LimiteVista.
        return (
            Superior: Math.Max(entrepiso - 0.1, corte + 0.1),
            LimiteVista: corte,
            Corte: 0.0,
            Inferior: -0.3);
    }

    /// <summary>
    /// Comprueba que el rango sea decreciente, que tenga al menos 0,5 m entre
    /// la cota superior y la inferior y que quepa en el entrepiso.
    /// </summary>
    public static bool EsCoherente((double Superior, double LimiteVista, double Corte, double Inferior) r,
        double entrepiso, IntencionDeVista intencion)
    {
        if (entrepiso <= 1e-2) entrepiso = EntrepisoPorDefecto;

        if (r.Superior < r.LimiteVista || r.LimiteVista < r.Corte || r.Corte < r.Inferior)
            return false;

        if (r.Superior - r.Inferior < 0.5) return false;

        // En cimentación basta con que el rango quede a la altura del nivel o
        // por debajo.
        if (intencion == IntencionDeVista.Cimentacion)
            return r.LimiteVista <= 0.0;

        // The default plan range for 3.0 m passes every check: 2.9 - (-0.3) = 3.2 ≥ 0.5, 1.2 < 3.0
        // and 2.9 ≤ 3.0.
        return r.LimiteVista < entrepiso && r.Superior <= entrepiso;
    }
}

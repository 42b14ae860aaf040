/*
 * Finds the prevailing grid angle from a set of direction vectors, and sorts a direction into the
 * family along that angle, the family across it, or neither. Both methods work on angles folded by
 * Reducir into a quarter turn, so directions that differ by 90° or 180° count as the same
 * orientation. Both methods use the same one-degree tolerance.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RalnoVan.Helpers.NivelesRejillas;

/// <summary>
/// El ángulo de las grillas existentes y en qué familia cae cada eje: los huecos salen alineados con
/// lo que ya hay en el archivo, y ningún eje pasa a tener una orientación que no tenía antes.
/// </summary>
public static class MarcoRejillas
{
    /// <summary>
    /// Tolerancia para dar por "una misma orientación": un grado.
    /// </summary>
    public const double ToleranciaGrados = 1.0;
    private const double Tolerancia = ToleranciaGrados * Math.PI / 180.0;

    /// <summary>
    /// El ángulo del marco: la orientación que más repiten. Las nulas y las que discrepan por más
    /// de un grado no votan; con cada dirección se restan las imperfecciones de dibujado y queda el
    /// promedio. Sin nada que leer, 0 — la grilla ortogonal de siempre.
    /// </summary>
    public static double AnguloDominante(IReadOnlyList<(double X, double Y)> direcciones)
    {
        // Zero vectors are dropped, and each remaining angle is folded into (-45°, 45°].
        var angulos = direcciones
            .Where(d => Math.Abs(d.X) + Math.Abs(d.Y) > 1e-12)
            .Select(d => Reducir(Math.Atan2(d.Y, d.X)))
            .ToList();
        if (angulos.Count == 0) return 0;

        double mejor = 0; int mejorVotos = -1;
        foreach (double a in angulos)
        {
            // Each angle counts the angles within one degree of it, itself included. Ties go to
            // the angle nearest zero. The cost grows with the square of the number of directions.
            int votos = angulos.Count(b => Math.Abs(Reducir(b - a)) <= Tolerancia);
            if (votos > mejorVotos || (votos == mejorVotos && Math.Abs(a) < Math.Abs(mejor))) { mejor = a; mejorVotos = votos; }
        }
        // The result is the winning angle plus the mean offset of its voters. For example, angles
        // of 10.0°, 10.4° and 10.8° all get three votes, 10.0° wins the tie, and the result is
        // 10.4°.
        double representante = angulos.Where(b => Math.Abs(Reducir(b - mejor)) <= Tolerancia)
                                      .Average(b => Reducir(b - mejor));
        return Reducir(mejor + representante);
    }

    /// <summary>
    /// A qué familia pertenece la dirección del extremo A al B: la del paralelo al ángulo dominante,
    /// la del perpendicular o ninguna de las dos.
    /// </summary>
    public static FamiliaEje Clasificar(double dx, double dy, double angulo)
    {
        if (Math.Abs(dx) + Math.Abs(dy) < 1e-12) return FamiliaEje.Otra;
        double d = Math.Atan2(dy, dx) - angulo;
        // A folded difference above one degree means the direction is off the frame, whichever
        // family it would be closest to.
        if (Math.Abs(Reducir(d)) > Tolerancia) return FamiliaEje.Otra;
        // On the frame, a direction within 45° of the angle or of its reverse is Vertical, and one
        // nearer the perpendicular is Horizontal.
        return Math.Abs(Math.Cos(d)) >= Math.Abs(Math.Sin(d)) ? FamiliaEje.Vertical : FamiliaEje.Horizontal;
    }

    private static double Reducir(double a)
    {
        // Example: 100° leaves 10° after the remainder, and -60° becomes 30° once 90° is added.
        // The remainder keeps the sign of a, which is why both corrections are needed.
        a %= Math.PI / 2;
        if (a <= -Math.PI / 4) a += Math.PI / 2;
        if (a > Math.PI / 4) a -= Math.PI / 2;
        return a;
    }
}

/// <summary>Un eje que no vale para el diálogo, con su fila para poder enseñarlo.</summary>
public readonly struct ProblemaEje
{
    /// <summary>
    /// EnVerticales tells which family's rows Fila indexes into.
    /// </summary>
    public ProblemaEje(FalloEje fallo, bool enVerticales, int fila)
    { Fallo = fallo; EnVerticales = enVerticales; Fila = fila; }
    public FalloEje Fallo { get; }
    public bool EnVerticales { get; }
    public int Fila { get; }
}

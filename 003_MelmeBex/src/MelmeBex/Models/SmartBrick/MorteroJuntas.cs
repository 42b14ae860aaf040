/*
 * Builds mortar boxes from brick boxes in the wall's frame, with S along the wall, T across its
 * thickness and Z upward. Bricks are first grouped into courses by height. Each course gives
 * vertical joints for every thickness strip, and each pair of consecutive courses gives bed joints
 * over the stretches both cover. An optional bed runs under the lowest course down to a base
 * level. The remaining methods sum volume, exposed length and length-weighted width over any joint
 * list, leaving profile geometry to PerfilesJunta.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MelmeBex.Models.SmartBrick;

/// <summary>
/// Cajas de mortero entre ladrillos: juntas verticales dentro de cada hilada, juntas de asiento entre
/// hiladas y el asiento bajo la primera hilada sobre la base del muro.
/// </summary>
public static class MorteroJuntas
{
    /// <summary>
    /// Tolerance used for merging stretches, intersecting them, testing occupancy and bounding
    /// cuts.
    /// </summary>
    private const double Tol = 1e-6;

    /// <param name="baseZ">Cota de la cara superior del cimiento o forjado sobre la que descansa el muro.</param>
    /// <param name="juntaMaxM">
    /// Separación máxima entre ladrillos de una hilada que se considera junta y se rellena de mortero.
    /// </param>
    public static List<JuntaMortero> Calcular(IReadOnlyList<CajaMuro> ladrillos, double? baseZ = null, double juntaMaxM = double.MaxValue)
    {
        var juntas = new List<JuntaMortero>();
        // Null or empty input gives an empty list.
        if (ladrillos == null || ladrillos.Count == 0) return juntas;

        double t0 = ladrillos.Min(l => l.MinT), t1 = ladrillos.Max(l => l.MaxT);
        // A wall under 5 mm thick gets no joints.
        if (t1 - t0 < 0.005) return juntas;

        // Courses come out bottom-up, so hiladas[0] is the lowest and is always present here.
        var hiladas = Hiladas(ladrillos);
        foreach (var h in hiladas) juntas.AddRange(Verticales(h, t0, t1, juntaMaxM));

        // Mortero bajo la primera hilada, solo si el hueco hasta la base es el de una junta: entre uno y
        // cincuenta milímetros.
        if (baseZ is { } z)
        {
            var suelo = hiladas[0];
            double zs = suelo.Min(l => l.MinZ);
            // Example: base at 0 and the lowest brick at 0.012 leave a 12 mm gap, so each stretch
            // of that course gets a bed across the full thickness.
            if (zs - z is >= 0.001 and <= 0.05)
                foreach (var (s0, s1) in Tramos(suelo, juntaMaxM))
                    juntas.Add(new JuntaMortero(new CajaMuro(s0, s1, t0, t1, z, zs), TipoJunta.Asiento, true, true));
        }

        // Mortero entre hiladas consecutivas, en los tramos que las dos hiladas tienen en común.
        for (int i = 0; i + 1 < hiladas.Count; i++)
        {
            var baja = hiladas[i];
            var alta = hiladas[i + 1];
            double z0 = baja.Max(l => l.MaxZ);
            double z1 = alta.Min(l => l.MinZ);
            if (z1 - z0 < 0.001) continue; // Se tocan: no queda hueco que rellenar.

            // Example: a lower stretch over 0–2.0 and an upper one over 0.1–1.9 give a bed only
            // over 0.1–1.9.
            var comunes = Comunes(Tramos(baja, juntaMaxM), Tramos(alta, juntaMaxM));
            foreach (var (s0, s1) in comunes)
            {
                // Overlaps shorter than 1 cm get no bed.
                if (s1 - s0 < 0.01) continue;
                juntas.Add(new JuntaMortero(new CajaMuro(s0, s1, t0, t1, z0, z1), TipoJunta.Asiento, true, true));
            }
        }
        return juntas;
    }

    public static double Volumen(IEnumerable<JuntaMortero> juntas, PerfilJunta perfil, double profundidad)
        => juntas.Sum(j => PerfilesJunta.Volumen(j, perfil, profundidad));

    /// <summary>
    /// Longitud de las juntas vistas: sin las interiores ni las que no dan a ninguna cara.
    /// </summary>
    public static double LargoVisto(IEnumerable<JuntaMortero> juntas)
        => juntas.Where(j => j.Tipo != TipoJunta.Interior && j.Caras > 0).Sum(j => j.Largo);

    /// <summary>
    /// Ancho medio de las juntas vistas, ponderado por su longitud.
    /// </summary>
    public static double AnchoMedio(IEnumerable<JuntaMortero> juntas)
    {
        // An empty or all-interior list gives 0. Example: 0.01 wide over 2 m plus 0.015 wide over
        // 1 m gives (0.02 + 0.015) / 3 ≈ 0.0117.
        var vistas = juntas.Where(j => j.Tipo != TipoJunta.Interior && j.Caras > 0).ToList();
        double largo = vistas.Sum(j => j.Largo);
        return largo > 0 ? vistas.Sum(j => j.Ancho * j.Largo) / largo : 0;
    }

    private static List<List<CajaMuro>> Hiladas(IReadOnlyList<CajaMuro> ladrillos)
    {
        var hiladas = new List<List<CajaMuro>>();
        double hasta = double.MinValue;
        // Un ladrillo abre hilada nueva si arranca por encima de la cara superior más alta de la actual,
        // con un milímetro de tolerancia; si se solapa más, es de la misma hilada.
        foreach (var l in ladrillos.OrderBy(l => l.MinZ))
        {
            // Bricks arrive in rising MinZ, and hasta holds the highest top in the current course.
            // Example: with a top at 0.065, a brick starting at 0.0645 opens a new course, while
            // one starting at 0.03 joins the current one.
            if (hiladas.Count == 0 || l.MinZ > hasta - 0.001)
            {
                hiladas.Add([]);
                hasta = l.MaxZ;
            }
            else hasta = Math.Max(hasta, l.MaxZ);
            hiladas[hiladas.Count - 1].Add(l);
        }
        return hiladas;
    }

    /// <summary>Tramos de una hilada unidos por juntas (≤ junta máxima).</summary>
    private static List<(double S0, double S1)> Tramos(List<CajaMuro> hilada, double juntaMaxM)
    {
        var tramos = new List<(double S0, double S1)>();
        foreach (var l in hilada.OrderBy(l => l.MinS))
        {
            // With the default limit of MaxValue the whole course merges into one stretch. Example
            // with a limit of 0.015: bricks over 0–0.24 and 0.25–0.49 merge into 0–0.49, and a
            // brick starting at 0.52 opens a new stretch.
            if (tramos.Count > 0 && l.MinS - tramos[tramos.Count - 1].S1 <= juntaMaxM + Tol)
            {
                var u = tramos[tramos.Count - 1];
                // Max keeps the end when a brick lies inside the stretch already built.
                tramos[tramos.Count - 1] = (u.S0, Math.Max(u.S1, l.MaxS));
            }
            else tramos.Add((l.MinS, l.MaxS));
        }
        return tramos;
    }

    /// <summary>
    /// Intersección de dos listas ordenadas de tramos.
    /// </summary>
    private static IEnumerable<(double S0, double S1)> Comunes(List<(double S0, double S1)> a, List<(double S0, double S1)> b)
    {
        // Two-pointer walk that advances whichever interval ends first. Both lists must be sorted
        // and free of internal overlap, as Tramos output and the free runs are.
        for (int i = 0, j = 0; i < a.Count && j < b.Count;)
        {
            double s0 = Math.Max(a[i].S0, b[j].S0), s1 = Math.Min(a[i].S1, b[j].S1);
            // Intervals that only touch, or overlap by no more than Tol, are not returned.
            if (s1 - s0 > Tol) yield return (s0, s1);
            if (a[i].S1 < b[j].S1) i++; else j++;
        }
    }

    /// <summary>
    /// Juntas verticales de una hilada: en cada franja del espesor, los tramos a lo largo del muro que
    /// no ocupa ningún ladrillo. Las franjas que dan a una cara son llagas; las demás, juntas interiores.
    /// </summary>
    private static IEnumerable<JuntaMortero> Verticales(List<CajaMuro> hilada, double t0, double t1, double juntaMaxM)
    {
        double s0 = hilada.Min(l => l.MinS), s1 = hilada.Max(l => l.MaxS);
        double z0 = hilada.Min(l => l.MinZ), z1 = hilada.Max(l => l.MaxZ);
        var cortes = Cortes(hilada.SelectMany(l => new[] { l.MinS, l.MaxS }), s0, s1);
        // Thickness cuts run over the whole wall's t0–t1, so strips that no brick of this course
        // reaches are also tested.
        var cortesE = Cortes(hilada.SelectMany(l => new[] { l.MinT, l.MaxT }), t0, t1);
        var tramos = Tramos(hilada, juntaMaxM);

        for (int k = 0; k + 1 < cortesE.Count; k++)
        {
            double ta = cortesE[k], tb = cortesE[k + 1];
            double tm = (ta + tb) / 2;

            // A strip touching either wall face is a head joint, and the flags record which face
            // it touches.
            bool cara0 = Math.Abs(ta - t0) < 1e-5, cara1 = Math.Abs(tb - t1) < 1e-5;
            var tipo = cara0 || cara1 ? TipoJunta.Llaga : TipoJunta.Interior;

            var libres = new List<(double, double)>();
            double? inicio = null;
            for (int k2 = 0; k2 + 1 < cortes.Count; k2++)
            {
                double sm = (cortes[k2] + cortes[k2 + 1]) / 2;
                // A cell is free when no brick strictly contains its midpoint in both S and T.
                bool libre = !hilada.Any(l => sm > l.MinS + Tol && sm < l.MaxS - Tol
                                           && tm > l.MinT + Tol && tm < l.MaxT - Tol);
                // Consecutive free cells join into one run, which closes at the first occupied
                // cell.
                if (libre && inicio is null) inicio = cortes[k2];
                if (!libre && inicio is not null) { libres.Add((inicio.Value, cortes[k2])); inicio = null; }
            }
            // A run still open at the end closes at the course's last cut.
            if (inicio is not null) libres.Add((inicio.Value, cortes[cortes.Count - 1]));

            // Las llagas se limitan a la junta máxima; las interiores se recortan a los tramos de la hilada.
            var cajas = tipo == TipoJunta.Llaga
                ? libres.Where(l => l.Item2 - l.Item1 <= juntaMaxM + Tol)
                : Comunes(libres, tramos).Where(l => l.Item2 - l.Item1 > 0.0001);
            // Each box spans the strip and the course's full height. Example with a limit of
            // 0.015: a free gap of 0.01 on a face strip becomes a head joint, while a free 0.5 m
            // on that strip is dropped.
            foreach (var (desde, hasta) in cajas)
                yield return new JuntaMortero(new CajaMuro(desde, hasta, ta, tb, z0, z1), tipo, cara0, cara1);
        }
    }

    private static List<double> Cortes(IEnumerable<double> valores, double min, double max)
    {
        // Keeps values strictly inside the bounds, adds both bounds and sorts.
        var ordenados = valores.Where(v => v > min + Tol && v < max - Tol).Append(min).Append(max).OrderBy(v => v).ToList();
        var r = new List<double>();
        // A value within 0.00001 of the last kept cut is dropped, so near-duplicate brick ends
        // produce no sliver cells.
        foreach (double v in ordenados) if (r.Count == 0 || v - r[r.Count - 1] > 0.00001) r.Add(v);
        return r;
    }
}

/*
 * Computes vent plans from plain objects: Ventilar walks the fixtures, fetches each one's stacks
 * and collects the plan built by PlanDe into a VentPlanSet. Distance limits come from FilaCriterio
 * over DrainSizeRule rows, vent size from PickCommercialDiameter and height from
 * ApplyRoofAndOpeningLimits, all reading the same VentSettings. The table builders return new
 * lists on every call, so a caller may edit the result freely.
 */
namespace DrainVent;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Criterio de venteo por aparato: a cada aparato sanitario se le resuelve
/// si ya está ventilado, si conecta al stack o si necesita ventilación
/// propia.
///
/// <para>
/// El cálculo trabaja sólo sobre estructuras nativas de C#, de modo que el
/// resultado es completamente inspeccionable antes de aplicar nada. No
/// consulta el modelo Revit ni aplica cambio alguno: recibe los aparatos,
/// los stacks con su recorrido y las aberturas, y devuelve por cada aparato
/// qué exige.
/// </para>
/// </summary>
public static partial class VentSizing
{
    private const string MODULO = "SelreTix";

    /// <summary>
    /// Tolerance for floating comparisons, so a diameter of 49.9999999999 still matches a 50 mm
    /// row.
    /// </summary>
    private const double EPS = 1e-9;

    /// <summary>
    /// Altura mínima del venteo por encima de una cubierta no transitable.
    /// </summary>
    public const double SOBRE_CUBIERTA_M = 0.15;

    /// <summary>
    /// Altura mínima del venteo por encima de una cubierta transitable.
    /// </summary>
    public const double SOBRE_TERRAZA_M = 1.8;

    /// <summary>
    /// Radio dentro del cual una abertura obliga a subir el venteo.
    /// </summary>
    public const double RADIO_ABERTURA_M = 3.0;

    /// <summary>
    /// Margin the vent must clear above an opening; VentSettings.SobreAberturaM defaults to this
    /// same value.
    /// </summary>
    public const double SOBRE_ABERTURA_M = 0.6;

    /// <summary>
    /// Diámetro mínimo del venteo en la tabla peruana.
    /// </summary>
    public const double MINIMO_PERU_MM = 50.0;

    /// <summary>Diámetro mínimo de la tabla del IPC.</summary>
    public const double MINIMO_IPC_MM = 32.0;

    /// <summary>
    /// PickCommercialDiameter sorts whatever list it receives, so this order is not required.
    /// </summary>
    public static readonly double[] COMERCIALES_MM = { 40, 50, 75, 100, 150, 200 };

    /// <summary>
    /// Default table; each call builds fresh rows, so VentSettings instances never share them.
    /// </summary>
    public static List<DrainSizeRule> StandardRules() => new List<DrainSizeRule>
    {
        new DrainSizeRule { DiametroDesagueMm = 40,             DistanciaMaxM = 1.10, Fuente = Comun.COLUMNA_PERU },
        new DrainSizeRule { DiametroDesagueMm = MINIMO_PERU_MM, DistanciaMaxM = 1.50, Fuente = Comun.COLUMNA_PERU },
        new DrainSizeRule { DiametroDesagueMm = 75,             DistanciaMaxM = SOBRE_TERRAZA_M, Fuente = Comun.COLUMNA_PERU },
        new DrainSizeRule { DiametroDesagueMm = 100,            DistanciaMaxM = 3.00, Fuente = Comun.COLUMNA_PERU }
    };

    /// <summary>
    /// Alternative table whose rows carry COLUMNA_IPC as source; assign it to
    /// VentSettings.Distancias to use it.
    /// </summary>
    public static List<DrainSizeRule> AlternateRules() => new List<DrainSizeRule>
    {
        new DrainSizeRule { DiametroDesagueMm = MINIMO_IPC_MM,  DistanciaMaxM = 1.52, Fuente = Comun.COLUMNA_IPC },
        new DrainSizeRule { DiametroDesagueMm = 40,             DistanciaMaxM = 1.83, Fuente = Comun.COLUMNA_IPC },
        new DrainSizeRule { DiametroDesagueMm = MINIMO_PERU_MM, DistanciaMaxM = 2.44, Fuente = Comun.COLUMNA_IPC },
        new DrainSizeRule { DiametroDesagueMm = 75,             DistanciaMaxM = 3.66, Fuente = Comun.COLUMNA_IPC },
        new DrainSizeRule { DiametroDesagueMm = 100,            DistanciaMaxM = 4.88, Fuente = Comun.COLUMNA_IPC }
    };

    /// <summary>
    /// Una tabla sin filas.
    /// </summary>
    public static List<DrainSizeRule> EmptyRules() => new List<DrainSizeRule>();

    /// <summary>
    /// La fila de la tabla que rige para el diámetro de un aparato. La tabla
    /// se ordena por diámetro, se busca la última fila cuyo diámetro no
    /// supera al del aparato y se queda con ella; por debajo de la primera
    /// fila se toma la primera, que es la más restrictiva.
    /// <para>
    /// Si no hay tabla o está vacía devuelve <c>null</c>.
    /// </para>
    /// </summary>
    public static DrainSizeRule? FilaCriterio(IList<DrainSizeRule>? tabla, double diametroMm)
    {
        // Null and empty tables both yield null, so callers must handle a missing row.
        if (tabla == null || tabla.Count == 0)
            return null;

        // Sorting a copy leaves the caller's list in its own order and lets the input arrive
        // unsorted.
        var ordenada = tabla.OrderBy(a => a.DiametroDesagueMm).ToList();
        // Starting from the smallest row means a diameter below every row still gets the first
        // limit: in the standard table, 32 mm takes the 40 mm row and 1.10 m.
        var f = ordenada[0];
        foreach (var a in ordenada)
        {
            // Rows ascend, so the last match is the largest diameter not above the fixture's: 60
            // mm keeps the 50 mm row and 1.50 m, and 150 mm keeps the 100 mm row.
            if (a.DiametroDesagueMm <= diametroMm + EPS)
                f = a;
        }
        return f;
    }

    /// <summary>
    /// ¿Cubre alguna fila de la tabla el diámetro? Falso cuando no la hay o
    /// está vacía.
    /// </summary>
    public static bool AnyRuleCovers(IList<DrainSizeRule>? tabla, double diametroMm)
    {
        if (tabla == null || tabla.Count == 0)
            return false;
        // Unlike FilaCriterio, this reports false when the diameter is below every row, telling a
        // real match apart from the fallback to the first row.
        return tabla.Any(a => a.DiametroDesagueMm <= diametroMm + EPS);
    }

    /// <summary>
    /// La fila que rige para el diámetro, solo si alguna fila lo cubre; null si ninguna.
    /// </summary>
    public static DrainSizeRule? Para(IList<DrainSizeRule>? tabla, double diametroMm)
        => AnyRuleCovers(tabla, diametroMm) ? FilaCriterio(tabla, diametroMm) : null;

    /// <summary>
    /// El diámetro del venteo: la fracción del desagüe, nunca por debajo del
    /// mínimo, subida al siguiente diámetro comercial. Si ningún comercial
    /// llega, se devuelve el valor calculado.
    /// </summary>
    public static double PickCommercialDiameter(double diametroDesagueMm, VentSettings criterio)
    {
        // With defaults, a 100 mm drain at 0.5 gives 50, equal to the 50 mm minimum, and returns
        // 50; a 150 mm drain gives 75 and returns 75.
        var eficaz = Math.Max(diametroDesagueMm * criterio.FraccionDelDesague, criterio.DiametroMinimoMm);
        // A null list means no commercial size is available and the computed value is returned as
        // is.
        foreach (var a in (criterio.Comerciales ?? new List<double>()).OrderBy(a => a))
        {
            if (a >= eficaz - EPS)
                return a;
        }
        // Reached only when every commercial size is smaller, for example a 500 mm drain giving
        // 250; the result is then not a commercial size.
        return eficaz;
    }

    /// <summary>
    /// Las alturas del venteo propio y el grupo de aberturas que lo obliga.
    ///
    /// <para>
    /// La altura sobre la cubierta depende de si ésta es transitable. Cada
    /// abertura cercana pide su cota más el margen sobre abertura, y la más
    /// alta manda; si supera a la de la cubierta, fija la altura del venteo.
    /// </para>
    /// </summary>
    public static void ApplyRoofAndOpeningLimits(VentPlan plan, Fixture aparato, VentSettings criterio)
    {
        // The walkable flag picks the terrace margin, 1.8 m by default, over the plain roof margin
        // of 0.15 m.
        plan.PorTerraza = aparato.CubiertaTransitable;
        plan.SobreCubiertaM = aparato.CubiertaTransitable
            ? criterio.SobreTerrazaM
            : criterio.SobreCubiertaM;

        // Example: roof at 10.00 m, not walkable, gives 10.15 m.
        var aEnvolvente = aparato.CotaCubiertaM + plan.SobreCubiertaM;

        // MinValue lets any opening replace it, while with no openings it can never beat the roof
        // height.
        double maximo = double.MinValue;
        var origen = OpeningCategory.Ninguna;
        foreach (var a in aparato.AberturasCercanas ?? new List<Opening>())
        {
            var hasta = a.CotaM + criterio.SobreAberturaM;
            // Ties keep the earlier opening, so its category is the one reported.
            if (hasta <= maximo)
                continue;
            maximo = hasta;
            origen = a.Origen;
        }

        // Strictly greater: with a roof requirement of 10.15 m, an opening at 9.80 m asks for
        // 10.40 m and sets the height, one at 9.00 m asks for 9.60 m and leaves the roof in
        // charge, and an exact tie also leaves it to the roof.
        plan.Manda060 = maximo > aEnvolvente;
        plan.AlturaVenteoM = plan.Manda060 ? maximo : aEnvolvente;
        plan.OrigenSetback = plan.Manda060 ? origen : OpeningCategory.Ninguna;

        // Set whichever limit won, so a roof-governed height can still be flagged uncertain.
        plan.SetbackIncierto = !aparato.AberturasVerificables;
    }

    /// <summary>
    /// El plan de un aparato: ya ventilado; si no, a la montante de menor recorrido cuando ese
    /// recorrido no pasa la distancia máxima de la tabla para su desagüe; si no, venteo propio hasta
    /// la cubierta con su diámetro comercial y las alturas que piden cubierta y aberturas. Sin
    /// diámetro de desagüe, o sin montante al alcance ni cubierta, queda sin resolver.
    /// </summary>
    private static VentPlan PlanDe(Fixture aparato, IReadOnlyList<Stack> stacks, VentSettings? criterio)
    {
        criterio ??= new VentSettings();
        var plan = new VentPlan { Aparato = aparato };
        if (aparato.TieneVenteo)
        {
            plan.Estado = VentStatus.YaVentilado;
            return plan;
        }
        if (aparato.DiametroDesagueMm <= EPS)
        {
            plan.Motivo = ReasonCode.SinDiametro;
            return plan;
        }
        var fila = FilaCriterio(criterio.Distancias, aparato.DiametroDesagueMm);
        if (fila != null)
        {
            plan.DistanciaMaxM = fila.DistanciaMaxM;
            plan.Fuente = fila.Fuente;
        }
        var cercano = stacks.Where(s => s != null).OrderBy(s => s.RecorridoM).FirstOrDefault();
        if (fila != null && cercano != null && cercano.RecorridoM <= fila.DistanciaMaxM + EPS)
        {
            plan.Estado = VentStatus.ConectaAStack;
            plan.Stack = cercano;
            plan.RecorridoM = cercano.RecorridoM;
            return plan;
        }
        if (!aparato.HayCubierta)
        {
            plan.Motivo = ReasonCode.SinRecorrido;
            return plan;
        }
        plan.Estado = VentStatus.VenteoPropio;
        plan.DiametroVenteoMm = PickCommercialDiameter(aparato.DiametroDesagueMm, criterio);
        plan.DiametroFueraDeTabla = !AnyRuleCovers(criterio.Distancias, aparato.DiametroDesagueMm);
        ApplyRoofAndOpeningLimits(plan, aparato, criterio);
        return plan;
    }

    /// <summary>
    /// Resuelve el plan de cada aparato: recibe los aparatos, una función que
    /// da los stacks de cada uno con su recorrido ya medido, y el criterio.
    /// Una colección o unos stacks nulos se toman como vacíos.
    /// </summary>
    public static VentPlanSet Ventilar(System.Collections.Generic.IEnumerable<Fixture>? aparatos, System.Func<Fixture, System.Collections.Generic.IReadOnlyList<Stack>>? stacksDe, VentSettings? criterio)
    {
        var resumen = new VentPlanSet();
        // One plan per fixture, in input order; a null collection gives an empty set whose Valido
        // is false.
        foreach (var aparato in aparatos ?? System.Linq.Enumerable.Empty<Fixture>())
        {
            // A null function and a null result both become an empty list, so PlanDe always
            // receives a non-null list; criterio is passed on even when null.
            var stacks = stacksDe?.Invoke(aparato) ?? System.Array.Empty<Stack>();
            resumen.Planes.Add(PlanDe(aparato, stacks, criterio));
        }
        return resumen;
    }
}

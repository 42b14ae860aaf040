/*
 * Returns region-specific reference tables for drain slopes, pipe sizing, service separations,
 * equipment clearances, voltage drop, conductor and duct sizes, sprinkler spacing and fixture
 * placement. Each getter picks its values with a switch or ternary on ProjectRegion and builds a
 * new list on every call, so a caller can edit what it receives without changing later results.
 * Personalizado has no branch of its own and takes whatever default or non-US branch each method
 * falls back to. Each MatchesClearanceRules overload rebuilds the reference table for a region and
 * compares a saved list against it row by row, so a saved list matches only if it keeps the same
 * row count and order.
 */
namespace Electrical.Catalog;

using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using App.Layout;
using App.Text;
using SelreTix.Localization;
using DrainVent;
using PipeService = Electrical.Catalog.EndpointKind;
using ClearanceClass = Electrical.Catalog.SprinklerClass;

/// <summary>
/// Tablas técnicas MEP de referencia por región (Perú, Estados Unidos, Europa).
/// Cada fila lleva un texto de <b>fuente</b> y un valor por defecto.
/// </summary>
public static class SizingTables
{
    private const string MODULO = "SelreTix";

    /// <summary>
    /// Builds the four selectable regions in a fixed order, including Personalizado; names are
    /// localized through Lang.Get on each call, so a language change shows up the next time the
    /// list is built.
    /// </summary>
    /// <summary>Norma que sigue el proyecto mientras el usuario no elija otra en la ventana.</summary>
    public static ProjectRegion ActiveStandard() => ProjectRegion.Peru;

    public static List<RegionEntry> GetRegionOptions() => new()
    {
        new() { Region = ProjectRegion.Peru, Nombre = Lang.Get(StringTable.CachedString575()) },
        new() { Region = ProjectRegion.EstadosUnidos, Nombre = Lang.Get(StringTable.CachedString576()) },
        new() { Region = ProjectRegion.Europa, Nombre = Lang.Get(StringTable.CachedString577()) },
        new() { Region = ProjectRegion.Personalizado, Nombre = Lang.Get(StringTable.CachedString578()) }
    };

    /// <summary>
    /// Pendiente mínima de desagüe por diámetro. Ordenadas por diámetro creciente.
    /// </summary>
    public static List<DrainSlopeRule> GetSlopeRules(ProjectRegion norma)
    {
        // Read as ascending upper bounds, a 100 mm US pipe passes 65 and falls in the 150 row at
        // 1.04 %; the final 9999 mm row is the widest band of each table. Peru, Personalizado and
        // any other value take the default branch.
        return norma switch
        {
            ProjectRegion.EstadosUnidos => new List<DrainSlopeRule>
            {
                new() { HastaDiametroMm = 65, PendienteMinPct = 2.08, Fuente = StringTable.CachedString584() },
                new() { HastaDiametroMm = 150, PendienteMinPct = 1.04, Fuente = StringTable.CachedString584() },
                new() { HastaDiametroMm = 200, PendienteMinPct = 1.04, Fuente = StringTable.CachedString584() },
                new() { HastaDiametroMm = 9999, PendienteMinPct = 0.52, Fuente = StringTable.CachedString584() }
            },
            ProjectRegion.Europa => new List<DrainSlopeRule>
            {
                new() { HastaDiametroMm = 50, PendienteMinPct = 1.0, Fuente = StringTable.CachedString585() },
                new() { HastaDiametroMm = 100, PendienteMinPct = 1.0, Fuente = StringTable.CachedString585() },
                new() { HastaDiametroMm = 150, PendienteMinPct = 1.0, Fuente = StringTable.CachedString585() },
                new() { HastaDiametroMm = 9999, PendienteMinPct = 0.5, Fuente = StringTable.CachedString585() }
            },
            _ => new List<DrainSlopeRule>
            {
                // 2% (≤50), 1.5% (≤75), 1% (≥100).
                new() { HastaDiametroMm = 50, PendienteMinPct = 2.0, Fuente = StringTable.CachedString586() },
                new() { HastaDiametroMm = 75, PendienteMinPct = 1.5, Fuente = StringTable.CachedString586() },
                new() { HastaDiametroMm = 100, PendienteMinPct = 1.0, Fuente = StringTable.CachedString586() },
                new() { HastaDiametroMm = 9999, PendienteMinPct = 1.0, Fuente = StringTable.CachedString586() }
            }
        };
    }

    /// <summary>Separaciones mínimas entre sistemas (mm).</summary>
    public static List<SystemPairRule> GetPipeSeparations(ProjectRegion norma)
    {
        // Only the US changes this distance; Peru, Europa and Personalizado all use 300.
        double separacionMm = norma == ProjectRegion.EstadosUnidos ? 305 : 300; // 12 in / 30 cm
        // The source text has three outcomes: one for the US, one for Europa, and a shared one for
        // Peru and Personalizado.
        string fuente = norma == ProjectRegion.EstadosUnidos
            ? StringTable.CachedString587()
            : norma == ProjectRegion.Europa ? StringTable.CachedString588() : StringTable.CachedString586();

        // Only the first pair uses the regional distance and source; the others are fixed at 300
        // mm, with 50 mm for the Otro-to-Otro pair. The order matters because the matching
        // overload compares by position.
        return new List<SystemPairRule>
        {
            new() { FromSystem = PipeService.AguaPotable, ToSystem = PipeService.Desague, MinMm = separacionMm, Fuente = fuente },
            new() { FromSystem = PipeService.AguaPotable, ToSystem = PipeService.Electrico, MinMm = 300, Fuente = StringTable.GetString56() },
            new() { FromSystem = PipeService.Desague, ToSystem = PipeService.Electrico, MinMm = 300, Fuente = StringTable.GetString56() },
            new() { FromSystem = PipeService.ContraIncendios, ToSystem = PipeService.Electrico, MinMm = 300, Fuente = StringTable.GetString56() },
            new() { FromSystem = PipeService.Otro, ToSystem = PipeService.Otro, MinMm = 50, Fuente = StringTable.GetString56() }
        };
    }

    /// <summary>
    /// Espacio libre mínimo por categoría de equipo: frente / laterales / por encima, según el estándar.
    /// </summary>
    public static List<ClearanceRule> GetSpaceClearances(ProjectRegion norma)
    {
        // ipc selects the US distances; Europa only changes source strings, so Europa, Peru and
        // Personalizado share the same distances.
        bool ipc = norma == ProjectRegion.EstadosUnidos;
        // CategoriaId stores the Revit category as its integer value. Electrical equipment gets
        // 0.91 m front and 0.76 m sides in the US versus 1.0 and 0.6 elsewhere. Mechanical
        // equipment is the same everywhere, and plumbing fixtures differ only in front space (0.53
        // versus 0.6) with nothing required above.
        return new List<ClearanceRule>
        {
            new ClearanceRule { CategoriaId = (int)BuiltInCategory.OST_ElectricalEquipment, Etiqueta = Lang.Get(StringTable.CachedString589()),
                Fuente = ipc ? StringTable.CachedString591() : norma == ProjectRegion.Europa ? StringTable.CachedString590() : StringTable.GetString56(),
                FrenteM = ipc ? 0.91 : 1.0, LadosM = ipc ? 0.76 : 0.6, ArribaM = 0.6 },
            new ClearanceRule { CategoriaId = (int)BuiltInCategory.OST_MechanicalEquipment, Etiqueta = Lang.Get(StringTable.CachedString592()),
                Fuente = StringTable.GetString56(), FrenteM = 1.0, LadosM = 0.6, ArribaM = 0.6 },
            new ClearanceRule { CategoriaId = (int)BuiltInCategory.OST_PlumbingFixtures, Etiqueta = Lang.Get(StringTable.CachedString593()),
                Fuente = ipc ? StringTable.CachedString595() : norma == ProjectRegion.Europa ? StringTable.CachedString594() : StringTable.GetString56(),
                FrenteM = ipc ? 0.53 : 0.6, LadosM = 0.2, ArribaM = 0.0 }
        };
    }

    /// <summary>
    /// Caídas de tensión máximas (alimentador + circuito derivado).
    /// </summary>
    public static List<FeederSetting> GetFeederLimits(ProjectRegion norma)
    {
        // The US and Europa share the 5 % feeder and 3 % branch limits and differ only in source
        // text, the US one joining a fixed part with a localized part. Peru and Personalizado get
        // 2.5 % and 1.5 %. The feeder row always comes first, which the matching overload relies
        // on because it compares by index.
        return norma switch
        {
            ProjectRegion.EstadosUnidos => new List<FeederSetting>
            {
                new() { EsAlimentador = true, MaxPct = 5, Fuente = StringTable.CachedString596() + Lang.Get(StringTable.CachedString597()) },
                new() { EsAlimentador = false, MaxPct = 3, Fuente = StringTable.CachedString598() + Lang.Get(StringTable.CachedString597()) }
            },
            ProjectRegion.Europa => new List<FeederSetting>
            {
                new() { EsAlimentador = true, MaxPct = 5, Fuente = StringTable.CachedString599() },
                new() { EsAlimentador = false, MaxPct = 3, Fuente = StringTable.CachedString599() }
            },
            _ => new List<FeederSetting>
            {
                new() { EsAlimentador = true, MaxPct = 2.5, Fuente = StringTable.CachedString600() },
                new() { EsAlimentador = false, MaxPct = 1.5, Fuente = StringTable.GetString56() }
            }
        };
    }

    /// <summary>
    /// Secciones de conductor disponibles (mm²).
    /// </summary>
    public static List<double> GetConductorSizes(ProjectRegion norma)
    {
        // The US list holds 15 ascending sections, and every other region shares the 16-entry
        // series from 1.5 to 300 mm².
        if (norma == ProjectRegion.EstadosUnidos)
        {
            return
            [
                2.08, 3.31, 5.26, 8.37, 13.3, 21.2, 33.6, 42.4, 53.5, 67.4, 85, 107.2, 127, 177, 253
            ];
        }

        return
        [
            1.5, 2.5, 4, 6, 10, 16, 25, 35, 50, 70, 95, 120, 150, 185, 240, 300
        ];
    }

    /// <summary>
    /// Returns 3.31 for the US and 4 otherwise. Each value is in that region's GetConductorSizes
    /// list, as the second and the third entry respectively.
    /// </summary>
    public static double GetBaseFactor(ProjectRegion norma) => norma == ProjectRegion.EstadosUnidos ? 3.31 : 4;

    /// <summary>
    /// ¿Las caídas de tensión guardadas coinciden con el dato normativo de la región?
    /// </summary>
    public static bool MatchesClearanceRules(IList<FeederSetting>? actuales, ProjectRegion norma)
    {
        // Rebuilds the reference for the region and compares row by row by index, checking only
        // MaxPct within 1e-6; EsAlimentador and Fuente are not compared. A null list or a
        // different row count gives false. For example, a saved [5, 3] checked against the Peru
        // reference [2.5, 1.5] fails on the first row.
        var patron = GetFeederLimits(norma);
        if (actuales is null || actuales.Count != patron.Count) return false;
        return !actuales.Where((f, i) =>
            Math.Abs(f.MaxPct - patron[i].MaxPct) > 1e-6).Any();
    }

    /// <summary>
    /// Unidades máximas admitidas por diámetro de tubería.
    /// </summary>
    public static List<PipeSizeRow> GetFixtureUnitTable(ProjectRegion norma)
    {
        // Peru has five rows from 50 to 200 mm.
        if (norma == ProjectRegion.Peru)
        {
            return new List<PipeSizeRow>
            {
                new() { DiametroMm = 50, UnidadesMax = 24, Fuente = StringTable.CachedString586() },
                new() { DiametroMm = 75, UnidadesMax = 70, Fuente = StringTable.CachedString586() },
                new() { DiametroMm = 100, UnidadesMax = 500, Fuente = StringTable.CachedString586() },
                new() { DiametroMm = 150, UnidadesMax = 1900, Fuente = StringTable.CachedString586() },
                new() { DiametroMm = 200, UnidadesMax = 3600, Fuente = StringTable.CachedString586() }
            };
        }

        // Europa lists eight diameters, with UnidadesMax and MaxFlowLs set to 0 in every row.
        if (norma == ProjectRegion.Europa)
        {
            return new List<PipeSizeRow>
            {
                new() { DiametroMm = 60, UnidadesMax = 0, MaxFlowLs = 0, Fuente = StringTable.GetString56() },
                new() { DiametroMm = 70, UnidadesMax = 0, MaxFlowLs = 0, Fuente = StringTable.GetString56() },
                new() { DiametroMm = 80, UnidadesMax = 0, MaxFlowLs = 0, Fuente = StringTable.GetString56() },
                new() { DiametroMm = 90, UnidadesMax = 0, MaxFlowLs = 0, Fuente = StringTable.GetString56() },
                new() { DiametroMm = 100, UnidadesMax = 0, MaxFlowLs = 0, Fuente = StringTable.GetString56() },
                new() { DiametroMm = 125, UnidadesMax = 0, MaxFlowLs = 0, Fuente = StringTable.GetString56() },
                new() { DiametroMm = 150, UnidadesMax = 0, MaxFlowLs = 0, Fuente = StringTable.GetString56() },
                new() { DiametroMm = 200, UnidadesMax = 0, MaxFlowLs = 0, Fuente = StringTable.GetString56() }
            };
        }

        // The US and Personalizado share this seven-row table; only the source string differs
        // between them.
        string fuente = norma == ProjectRegion.EstadosUnidos ? StringTable.CachedString601() : StringTable.GetString56();
        return new List<PipeSizeRow>
        {
            new() { DiametroMm = 50, UnidadesMax = 24, Fuente = fuente },
            new() { DiametroMm = 65, UnidadesMax = 42, Fuente = fuente },
            new() { DiametroMm = 80, UnidadesMax = 60, Fuente = fuente },
            new() { DiametroMm = 100, UnidadesMax = 500, Fuente = fuente },
            new() { DiametroMm = 125, UnidadesMax = 1100, Fuente = fuente },
            new() { DiametroMm = 150, UnidadesMax = 1900, Fuente = fuente },
            new() { DiametroMm = 200, UnidadesMax = 3600, Fuente = fuente }
        };
    }

    /// <summary>
    /// Conductos de ventilación reglados por diámetro del tubo al que sirven.
    /// </summary>
    public static List<DrainSizeRule> GetDrainRules(ProjectRegion norma)
    {
        // Personalizado and any unlisted value use the same VentSizing rules as Peru.
        return norma switch
        {
            ProjectRegion.Peru => VentSizing.StandardRules(),
            ProjectRegion.EstadosUnidos => VentSizing.AlternateRules(),
            ProjectRegion.Europa => VentSizing.EmptyRules(),
            _ => VentSizing.StandardRules()
        };
    }

    /// <summary>
    /// Returns 32 for the US and 50 for every other region.
    /// </summary>
    public static double GetMinimumDepth(ProjectRegion norma) => norma == ProjectRegion.EstadosUnidos ? 32 : 50;

    /// <summary>
    /// ¿Los conductos reglados guardados coinciden con los datos normativos
    /// de la región activa? Compara diámetro y distancia máxima con tolerancia.
    /// </summary>
    public static bool MatchesClearanceRules(IList<DrainSizeRule>? actuales, ProjectRegion norma)
    {
        // Same positional comparison as the other overloads, here on DiametroDesagueMm and
        // DistanciaMaxM, with other row fields ignored. Two empty lists count as a match.
        var patron = GetDrainRules(norma);
        if (actuales is null || actuales.Count != patron.Count) return false;
        return !actuales.Where((c, i) =>
            Math.Abs(c.DiametroDesagueMm - patron[i].DiametroDesagueMm) > 1e-6 ||
            Math.Abs(c.DistanciaMaxM - patron[i].DistanciaMaxM) > 1e-6).Any();
    }

    /// <summary>
    /// Only Europa maps to Europeo; Peru, the US and Personalizado are all treated as Americano.
    /// </summary>
    public static RegionCategory GetRegionCategory(ProjectRegion norma)
        => norma == ProjectRegion.Europa ? RegionCategory.Europeo : RegionCategory.Americano;

    /// <summary>
    /// Factores de concurrencia, ordenados de menor a mayor carga.
    /// </summary>
    public static List<LabeledValue> GetDemandFactors()
    {
        // Does not depend on region; the four factors rise from 0.5 to 1.2 and keep that order.
        return new List<LabeledValue>
        {
            new() { Etiqueta = Lang.Get(StringTable.CachedString602()), K = 0.5, Fuente = StringTable.GetString56() },
            new() { Etiqueta = Lang.Get(StringTable.CachedString603()), K = 0.7, Fuente = StringTable.GetString56() },
            new() { Etiqueta = Lang.Get(StringTable.CachedString604()), K = 1.0, Fuente = StringTable.GetString56() },
            new() { Etiqueta = Lang.Get(StringTable.CachedString605()), K = 1.2, Fuente = StringTable.GetString56() }
        };
    }

    /// <summary>
    /// Returns four localized texts in a new list on each call.
    /// </summary>
    public static List<string> GetNoteTexts() =>
    [
        Lang.Get(StringTable.CachedString606()),
        Lang.Get(StringTable.CachedString607()),
        Lang.Get(StringTable.CachedString608()),
        Lang.Get(StringTable.CachedString609())
    ];

    /// <summary>
    /// ¿Las unidades guardadas coinciden con la tabla estándar de la región?
    /// Comparación con tolerancia.
    /// </summary>
    public static bool MatchesClearanceRules(IList<PipeSizeRow>? actuales, ProjectRegion norma)
    {
        // Compares UnidadesMax and DiametroMm by position; MaxFlowLs and Fuente are ignored. The
        // Europa reference therefore matches any saved list with the same eight diameters in order
        // and zero units.
        var patron = GetFixtureUnitTable(norma);
        if (actuales is null || actuales.Count != patron.Count) return false;
        return !actuales.Where((u, i) =>
            Math.Abs(u.UnidadesMax - patron[i].UnidadesMax) > 1e-6 ||
            Math.Abs(u.DiametroMm - patron[i].DiametroMm) > 1e-6).Any();
    }

    /// <summary>
    /// Área máxima y separaciones máxima/mínima por clase de riesgo.
    /// </summary>
    public static List<SpacingRule> GetClearanceRules(ProjectRegion norma)
    {
        // Europa has its own values with a 2 m minimum spacing; every other region, Peru included,
        // shares the second table.
        if (norma == ProjectRegion.Europa)
        {
            return new List<SpacingRule>
            {
                new() { Clase = ClearanceClass.Ligero, AreaMaxM2 = 21, SeparacionMaxM = 4.6, SeparacionMinM = 2, Fuente = StringTable.CachedString610() },
                new() { Clase = ClearanceClass.Ordinario, AreaMaxM2 = 12, SeparacionMaxM = 4, SeparacionMinM = 2, Fuente = StringTable.CachedString610() },
                new() { Clase = ClearanceClass.Extra, AreaMaxM2 = 9, SeparacionMaxM = 3.7, SeparacionMinM = 2, Fuente = StringTable.CachedString610() }
            };
        }

        // Outside Europa the rows share a 1.8 m minimum spacing and a 4.6 m maximum for Ligero and
        // Ordinario, with the maximum dropping to 3.7 m for Extra.
        return new List<SpacingRule>
        {
            new() { Clase = ClearanceClass.Ligero, AreaMaxM2 = 20.9, SeparacionMaxM = 4.6, SeparacionMinM = 1.8, Fuente = StringTable.CachedString611() },
            new() { Clase = ClearanceClass.Ordinario, AreaMaxM2 = 12.1, SeparacionMaxM = 4.6, SeparacionMinM = 1.8, Fuente = StringTable.CachedString611() },
            new() { Clase = ClearanceClass.Extra, AreaMaxM2 = 9.3, SeparacionMaxM = 3.7, SeparacionMinM = 1.8, Fuente = StringTable.CachedString611() }
        };
    }

    public static bool MatchesClearanceRules(IList<SpacingRule>? actuales, ProjectRegion norma)
    {
        // Checks area and both spacings for each row by index; Clase is not compared, so rows are
        // paired by position alone.
        var patron = GetClearanceRules(norma);
        if (actuales is null || actuales.Count != patron.Count) return false;
        return !actuales.Where((s, i) =>
            Math.Abs(s.AreaMaxM2 - patron[i].AreaMaxM2) > 1e-6 ||
            Math.Abs(s.SeparacionMaxM - patron[i].SeparacionMaxM) > 1e-6 ||
            Math.Abs(s.SeparacionMinM - patron[i].SeparacionMinM) > 1e-6).Any();
    }

    /// <summary>
    /// Diámetros estándar disponibles (mm).
    /// </summary>
    public static List<double> GetStandardDiametersMm(ProjectRegion norma)
    {
        // The US series has 20 ascending diameters, and all other regions use the 17-value series
        // from 100 to 1250 mm.
        if (norma == ProjectRegion.EstadosUnidos)
        {
            return
            [
                102, 127, 152, 178, 203, 229, 254, 305, 356, 406, 457, 508, 559, 610, 660, 711, 762, 914, 1067, 1219
            ];
        }

        return
        [
            100, 125, 160, 200, 250, 315, 355, 400, 450, 500, 560, 630, 710, 800, 900, 1000, 1250
        ];
    }

    /// <summary>
    /// ¿Las pendientes guardadas coinciden con el dato normativo de la región
    /// activa? Compara pendiente mínima y diámetro máximo con tolerancia.
    /// </summary>
    public static bool MatchesClearanceRules(IList<DrainSlopeRule>? actuales, ProjectRegion norma)
    {
        // Compares PendienteMinPct and HastaDiametroMm by position. For Peru, a saved list whose
        // second row holds 2.0 % instead of 1.5 % returns false.
        var patron = GetSlopeRules(norma);
        if (actuales is null || actuales.Count != patron.Count) return false;
        return !actuales.Where((p, i) =>
            Math.Abs(p.PendienteMinPct - patron[i].PendienteMinPct) > 1e-6 ||
            Math.Abs(p.HastaDiametroMm - patron[i].HastaDiametroMm) > 1e-6).Any();
    }

    public static bool MatchesClearanceRules(IList<SystemPairRule>? actuales, ProjectRegion norma)
    {
        // Only MinMm is compared, so a row with FromSystem and ToSystem swapped still matches. A
        // US list saved with 300 in its first row fails against the reference value of 305.
        var patron = GetPipeSeparations(norma);
        if (actuales is null || actuales.Count != patron.Count) return false;
        return !actuales.Where((s, i) =>
            Math.Abs(s.MinMm - patron[i].MinMm) > 1e-6).Any();
    }

    public static bool MatchesClearanceRules(IList<ClearanceRule>? actuales, ProjectRegion norma)
    {
        // Compares the front, side and above distances by position; CategoriaId, Etiqueta and
        // Fuente are not checked.
        var patron = GetSpaceClearances(norma);
        if (actuales is null || actuales.Count != patron.Count) return false;
        return !actuales.Where((c, i) =>
            Math.Abs(c.FrenteM - patron[i].FrenteM) > 1e-6 ||
            Math.Abs(c.LadosM - patron[i].LadosM) > 1e-6 ||
            Math.Abs(c.ArribaM - patron[i].ArribaM) > 1e-6).Any();
    }

    /// <summary>
    /// Distancias de colocación de referencia: separaciones máximas, retiros y alturas típicas.
    /// </summary>
    public static PlacementRules GetFixtureLayout(ProjectRegion norma)
    {
        // Only the three source strings depend on the US flag; every distance and height is the
        // same for all regions.
        bool ipc = norma == ProjectRegion.EstadosUnidos;
        return new PlacementRules
        {
            SeparacionMaxM = 3.66,
            DistanciaEsquinaMaxM = 1.83,
            PanoMinimoM = 0.6,
            Fuente = ipc ? StringTable.CachedString612() : StringTable.GetString56(),
            SeparacionMesonMaxM = 1.22,
            MesonMinimoM = 0.3,
            FuenteMeson = ipc ? StringTable.CachedString613() : StringTable.GetString56(),
            DistanciaLavatorioM = 0.9,
            FuenteBano = ipc ? StringTable.CachedString614() : StringTable.GetString56(),
            RetiroEsquinaM = 0.3,
            AlturaConvencionalM = 0.4,
            AlturaMesonM = 1.1,
            AlturaTvM = 1.3,
            AlturaBanoM = 1.1
        };
    }

    /// <summary>
    /// Passes true only for the US; the table contents come from ConduitFillTable.Create.
    /// </summary>
    public static ConduitFillTable GetUnitSettings(ProjectRegion norma) => ConduitFillTable.Create(norma == ProjectRegion.EstadosUnidos);
}

/*
 * Defines primary load cases, with four preset factories, and combinations that map case Ids to
 * load factors. A combination whose Factors hold 1 → 1.4 gives factor 1.4 to the case with Id 1,
 * which is the one DeadLoad creates.
 */
namespace RalnoVan.Models.IngEstruc;

/// <summary>Caso de carga primaria (D, L, Lr, W, SX, SY, E).</summary>
public sealed class LoadCase
{
    public int          Id     { get; set; }
    public string       Name   { get; set; } = "";
    public LoadCaseType Type   { get; set; }
    public string       Symbol { get; set; } = "";

    // Predefinidos
    public static LoadCase DeadLoad()  => new() { Id = 1, Name = "Carga Muerta",  Type = LoadCaseType.Dead,    Symbol = "D"  };
    /// <summary>
    /// Each preset call returns a new instance with a fixed Id; the presets use Ids 1, 2, 4 and 5.
    /// </summary>
    public static LoadCase LiveLoad()  => new() { Id = 2, Name = "Carga Viva",    Type = LoadCaseType.Live,    Symbol = "L"  };
    public static LoadCase SeismicX()  => new() { Id = 4, Name = "Sismo X",       Type = LoadCaseType.Seismic, Symbol = "Sx" };
    public static LoadCase SeismicY()  => new() { Id = 5, Name = "Sismo Y",       Type = LoadCaseType.Seismic, Symbol = "Sy" };
}

/// <summary>Combinación de carga NTE E.030 / ACI 318-19.</summary>
public sealed class LoadCombination
{
    public int             Id      { get; set; }
    public string          Name    { get; set; } = "";
    public CombinationType Type    { get; set; }

    /// <summary>Factores de carga: PrimaryCaseId → factor.</summary>
    public Dictionary<int, double> Factors { get; set; } = new();
}

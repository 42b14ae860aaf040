/*
 * Holds a stair's reinforcement settings: concrete and steel strengths, cover, and separate
 * enable, diameter, spacing and extension values for the longitudinal, distribution and top bars,
 * plus landing and lap options. CopiarDe moves these values from one instance to another. The
 * empty subclasses give each stair shape a settings object of its own type.
 */
namespace RalnoVan.Models;

public class StairRebarConfig
{
    /// <summary>
    /// CopiarDe leaves this value alone, so a copy between shape subclasses keeps the target's own
    /// StairType.
    /// </summary>
    public StairRebarType StairType { get; set; } = StairRebarType.Straight;

    public double Cover { get; set; } = 25.0;
    public double SlabThickness { get; set; } = 0;

    public double FcMpa { get; set; } = 21.0;
    public double FyMpa { get; set; } = 420.0;

    public bool   EnableLongitudinal { get; set; } = true;
    /// <summary>
    /// Diameters start as empty strings while spacings start with fixed defaults, so a diameter has
    /// no usable default.
    /// </summary>
    public string LongDiameter       { get; set; } = "";
    public double LongSpacing        { get; set; } = 150.0;
    public bool   LongHookAtBase     { get; set; } = true;
    public bool   LongHookAtTop      { get; set; } = false;
    public double LongExtension      { get; set; } = 0;

    public bool   EnableDistribution { get; set; } = true;
    public string DistDiameter       { get; set; } = "";
    public double DistSpacing        { get; set; } = 200.0;

    public bool   EnableTopBars      { get; set; } = true;
    public string TopDiameter        { get; set; } = "";
    public double TopSpacing         { get; set; } = 150.0;
    public double TopExtension       { get; set; } = 0;

    public bool   TopBarsFullLength  { get; set; } = false;

    // Armadura de descanso: bordes del descanso parcial / planta intermedia.
    public bool   ReinforceLandings  { get; set; } = true;

    public bool     LapEnabled        { get; set; } = true;
    public LapMode  LapType           { get; set; } = LapMode.Traditional;
    public double   StockLengthM      { get; set; } = 9.0;

    /// <summary>
    /// Copies every setting except StairType, one member at a time. All copied values are numbers,
    /// flags, enum values or strings, so later edits to o do not reach this instance. A null o
    /// throws at the first statement, before any member is written.
    /// </summary>
    public void CopiarDe(StairRebarConfig o)
    {
        Cover = o.Cover; SlabThickness = o.SlabThickness;
        FcMpa = o.FcMpa; FyMpa = o.FyMpa;
        EnableLongitudinal = o.EnableLongitudinal;
        LongDiameter = o.LongDiameter; LongSpacing = o.LongSpacing;
        LongHookAtBase = o.LongHookAtBase; LongHookAtTop = o.LongHookAtTop;
        LongExtension = o.LongExtension;
        EnableDistribution = o.EnableDistribution;
        DistDiameter = o.DistDiameter; DistSpacing = o.DistSpacing;
        EnableTopBars = o.EnableTopBars; TopDiameter = o.TopDiameter;
        TopSpacing = o.TopSpacing; TopExtension = o.TopExtension;
        TopBarsFullLength = o.TopBarsFullLength;
        ReinforceLandings = o.ReinforceLandings;
        LapEnabled = o.LapEnabled; LapType = o.LapType;
        StockLengthM = o.StockLengthM;
    }
}

/// <summary>
/// These subclasses add no members and inherit every default, so they differ only by type; all the
/// rest derive from StairStraightConfig.
/// </summary>
public class StairStraightConfig   : StairRebarConfig { }
public class StairWinderUConfig    : StairStraightConfig { }
public class StairWinderLConfig    : StairStraightConfig { }
public class StairSpiralFullConfig : StairStraightConfig { }
public class StairSpiralCenterConfig : StairStraightConfig { }

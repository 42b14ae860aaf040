/*
 * Stores the settings for reinforcing a T-shaped column: cover, flange and web dimensions, main
 * bar and stirrup choices, per-bar manual positions and hook directions, custom stirrups, and lap
 * splice options with user-edited splice spots. OlvidarSeccionManual returns the per-bar and
 * splice edits to their automatic starting state. It keeps the section dimensions and bar choices.
 */
namespace RalnoVan.Models;

public class TColumnRebarConfig : IColumnLapConfig, IColumnaApilable
{
    public double Cover              { get; set; } = 30.0;
    public double FoundationCoverMm  { get; set; } = 50.0;
    public double FlangeWidth        { get; set; } = 600.0;
    public double FlangeDepth        { get; set; } = 200.0;
    public double WebWidth           { get; set; } = 300.0;
    public double WebDepth           { get; set; } = 400.0;
    public string MainBarType        { get; set; } = "";
    public int    NumberOfBars       { get; set; } = 12;
    public string StirrupBarType     { get; set; } = "";
    public string StirrupSpacing     { get; set; } = "4@0.05, 3@0.10, 2@0.15, R@0.20";
    public bool   StirrupBothSides   { get; set; } = true;
    public bool   AutoTrimToBeams    { get; set; } = true;
    public bool   PlaceWireTies      { get; set; } = false;
    public List<CustomStirrup> CustomStirrups { get; set; } = new();
    public bool        AutoPerimeterStirrup        { get; set; } = true;
    /// <summary>
    /// OlvidarSeccionManual does not clear RemovedStirrupZ, so removed stirrup heights outlast a
    /// reset of the manual section.
    /// </summary>
    public List<double> RemovedStirrupZ            { get; set; } = new();

    public List<string> BarTypePerBar { get; set; } = new();
    public bool   UseStartHook       { get; set; } = true;
    public double StartHookMm        { get; set; } = 0;
    public List<double> HookDirX     { get; set; } = new();
    public List<double> HookDirY     { get; set; } = new();
    public List<double> ManualBarX { get; set; } = new();
    public List<double> ManualBarY { get; set; } = new();
    /// <summary>
    /// Assigns new empty lists instead of clearing the old ones, so code that still holds an old
    /// list keeps its contents. It also turns the automatic perimeter stirrup back on and marks the
    /// splices as unedited. Dimensions, bar counts, stirrup spacing, lap settings and offsets keep
    /// their values.
    /// </summary>
    public void OlvidarSeccionManual()
    {
        ManualBarX = new List<double>();
        ManualBarY = new List<double>();
        HookDirX = new List<double>();
        HookDirY = new List<double>();
        BarTypePerBar = new List<string>();
        CustomStirrups = new List<CustomStirrup>();
        AutoPerimeterStirrup = true;
        SplicesEdited = false;
        SpliceSpots   = new();
    }
    public string Partition          { get; set; } = "";
    public bool StackContinuous     { get; set; } = true;

    public LapMode LapType      { get; set; } = LapMode.Traditional;
    public bool    LapEnabled   { get; set; } = false;
    public bool    LapManual    { get; set; } = false;
    public bool    SplicesEdited { get; set; } = false;  // el usuario movió un anillo de empalme
    public double  StockLengthM { get; set; } = 9.0;

    public List<BeamSpliceSpot> SpliceSpots { get; set; } = new();
    public bool IsTopColumn { get; set; } = false;
    public double BarBottomOffsetFt { get; set; } = 0;
    public double BarTopOffsetFt    { get; set; } = 0;

}

/*
 * Holds the settings for reinforcing one irregular column: a CustomStirrup type for hand-drawn
 * ties and a config class that implements IColumnLapConfig. Per-bar data sits in parallel lists
 * (ManualBarX/ManualBarY, HookDirX/HookDirY, BarTypePerBar), and per-stirrup node data sits in
 * NodoX/NodoY and HolguraLado. Index i lines up across these lists only if callers keep them in
 * step, because nothing here enforces equal lengths. Units follow the suffixes where present (Ft,
 * Mm, M). Cover, MaxBarSpacing and FoundationCover have no unit in their names.
 */
using System.Collections.Generic;

namespace RalnoVan.Models
{
    /// <summary>
    /// Estribo manual.
    /// LargoIni/LargoFin → largo de cada extremo del estribo.
    /// </summary>
    public class CustomStirrup
    {
        /// <summary>
        /// Defaults to a closed stirrup. The side and angle members are ints with no range check
        /// here.
        /// </summary>
        public TieType Type { get; set; } = TieType.ClosedStirrup;
        public double Holgura { get; set; }
        public int LadoIni { get; set; }
        public int LadoFin { get; set; }
        public int AnguloIni { get; set; }
        public int AnguloFin { get; set; }
        public double LargoIni { get; set; }
        public double LargoFin { get; set; }
        // Índices de las barras a las que amarra este estribo.
        public List<int> BarIndices { get; set; } = new List<int>();
        public string BarType { get; set; } = "";
        /// <summary>
        /// Stored as text and empty by default, unlike the config's StirrupSpacing, which starts
        /// with a pattern.
        /// </summary>
        public string Spacing { get; set; } = "";
        public List<double> HolguraLado { get; set; } = new List<double>();
        /// <summary>
        /// NodoX and NodoY pair up by index. If their counts differ, the extra entries have no
        /// partner.
        /// </summary>
        public List<double> NodoX { get; set; } = new List<double>();
        public List<double> NodoY { get; set; } = new List<double>();
    }

    /// <summary>
    /// Configuración de una columna Irregular.
    /// Modos: Automatic (contorno) o Manual (lista de barras).
    /// </summary>
    public class IrregularColumnRebarConfig : IColumnLapConfig
    {
        public bool PlaceWireTies { get; set; } = false;

        /// <summary>
        /// Lap and offset members with the same names appear in LColumnRebarConfig, and both
        /// classes implement IColumnLapConfig.
        /// </summary>
        public bool LapEnabled { get; set; }
        public bool LapManual { get; set; }
        public double BarBottomOffsetFt { get; set; }
        public double BarTopOffsetFt { get; set; }

        public double Cover { get; set; } = 40;


        public string MainBarType { get; set; } = "";
        public IrregularBarMode BarMode { get; set; } = IrregularBarMode.Automatic;
        public int BarCount { get; set; } = 8;
        public double MaxBarSpacing { get; set; } = 250.0;
        public List<double> ManualBarX { get; set; } = new List<double>();
        public List<double> ManualBarY { get; set; } = new List<double>();

        public string StirrupBarType { get; set; } = "";
        /// <summary>
        /// Kept as a comma-separated text pattern. The same default string is used for
        /// LColumnRebarConfig.StirrupSpacing.
        /// </summary>
        public string StirrupSpacing { get; set; } = "4@0.05, 3@0.10, 2@0.15, R@0.20";
        public bool StirrupsBothEnds { get; set; } = true;
        public List<CustomStirrup> CustomStirrups { get; set; } = new List<CustomStirrup>();
        public bool AutoPerimeterStirrup { get; set; } = true;
        // Alturas Z absolutas donde el usuario quitó un estribo a mano.
        public List<double> RemovedStirrupZ { get; set; } = new List<double>();
        // Tipo de barra de cada barra.
        public List<string> BarTypePerBar { get; set; } = new List<string>();

        public bool ExtendToFoundation { get; set; } = false;
        public double FoundationCover { get; set; } = 50;
        public bool StackContinuous { get; set; } = true;
        public bool IncludeLinkedModels { get; set; } = false;
        public string Partition { get; set; } = "";

        public bool UseStartHook { get; set; } = true;
        public double StartHookMm { get; set; } = 0.0;
        // Dirección del gancho inicial por barra.
        public List<double> HookDirX { get; set; } = new List<double>();
        public List<double> HookDirY { get; set; } = new List<double>();

        public LapMode LapType { get; set; } = LapMode.Traditional;
        /// <summary>
        /// Given in metres, whereas ColumnSplicePlan.StockFt holds a stock length in feet. The
        /// default 9.0 m is about 29.53 ft.
        /// </summary>
        public double StockLengthM { get; set; } = 9.0;

        // Plan de empalmes editable.
        public List<BeamSpliceSpot> SpliceSpots { get; set; } = new List<BeamSpliceSpot>();
        // Empalmes editados por el usuario.
        public bool SplicesEdited { get; set; } = false;
    }
}

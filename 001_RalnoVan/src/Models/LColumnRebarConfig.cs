/*
 * Holds the settings for reinforcing one face of an L-shaped column, implementing IColumnLapConfig
 * and IColumnaApilable. Alongside the flange sizes and bar count, it stores hand edits: manual bar
 * centres, per-bar hooks and bar types, custom stirrups and the splice plan. OlvidarSeccionManual
 * drops all of those edits in one call so the automatic section is used again.
 */
using System.Collections.Generic;

namespace RalnoVan.Models
{
    /// <summary>
    /// Configuración de una columna L para una cara específica.
    /// </summary>
    public class LColumnRebarConfig : IColumnLapConfig, IColumnaApilable
    {
        public bool IsTopColumn { get; set; }
        public double BarBottomOffsetFt { get; set; }
        public double BarTopOffsetFt { get; set; }

        public bool LapEnabled { get; set; }
        public bool LapManual { get; set; }

        /// <summary>
        /// Descarta la sección editada a mano y vuelve a la automática.
        /// </summary>
        public void OlvidarSeccionManual()
        {
            // Assigns new lists instead of calling Clear. Any list a caller took earlier keeps its
            // old contents and is no longer the one this config uses.
            ManualBarX = new List<double>();
            ManualBarY = new List<double>();
            HookDirX = new List<double>();
            HookDirY = new List<double>();
            BarTypePerBar = new List<string>();
            CustomStirrups = new List<CustomStirrup>();
            // Resets the two flags along with the lists. Covers, flange sizes, bar types,
            // spacings, hook settings, RemovedStirrupZ, LapManual and the offsets stay as they
            // were.
            AutoPerimeterStirrup = true;
            SplicesEdited = false;
            SpliceSpots = new List<BeamSpliceSpot>();
        }

        public double Cover { get; set; } = 30;
        public double FoundationCoverMm { get; set; } = 50;

        /// <summary>
        /// Flange sizes default to 600 by 300 and 300 by 300, with no unit in the name. Cover here
        /// defaults to 30, against 40 in IrregularColumnRebarConfig.
        /// </summary>
        public double FlangeAWidth { get; set; } = 600;
        public double FlangeADepth { get; set; } = 300;
        public double FlangeBWidth { get; set; } = 300;
        public double FlangeBDepth { get; set; } = 300;

        public string MainBarType { get; set; } = "";
        public int NumberOfBars { get; set; } = 10;

        public string StirrupBarType { get; set; } = "";
        public string StirrupSpacing { get; set; } = "4@0.05, 3@0.10, 2@0.15, R@0.20";
        public bool StirrupBothSides { get; set; } = true;
        public bool AutoTrimToBeams { get; set; } = true;
        public bool PlaceWireTies { get; set; } = false;
        public List<CustomStirrup> CustomStirrups { get; set; } = new List<CustomStirrup>();
        public bool AutoPerimeterStirrup { get; set; } = true;
        // Alturas Z absolutas de estribos quitados a mano.
        public List<double> RemovedStirrupZ { get; set; } = new List<double>();
        // Tipo de barra de cada barra.
        public List<string> BarTypePerBar { get; set; } = new List<string>();

        public bool UseStartHook { get; set; } = true;
        public double StartHookMm { get; set; } = 0.0;
        // Dirección del gancho inicial por barra.
        public List<double> HookDirX { get; set; } = new List<double>();
        public List<double> HookDirY { get; set; } = new List<double>();

        // Centros de barras (X,Y en pies) puestos a mano.
        public List<double> ManualBarX { get; set; } = new List<double>();
        public List<double> ManualBarY { get; set; } = new List<double>();

        public string Partition { get; set; } = "";
        public bool StackContinuous { get; set; } = true;

        public LapMode LapType { get; set; } = LapMode.Traditional;
        public double StockLengthM { get; set; } = 9.0;

        // Plan de empalmes editable (ver IrregularColumnRebarConfig).
        public List<BeamSpliceSpot> SpliceSpots { get; set; } = new List<BeamSpliceSpot>();
        public bool SplicesEdited { get; set; } = false;
    }
}

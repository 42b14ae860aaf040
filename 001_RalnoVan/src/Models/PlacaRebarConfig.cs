/*
 * Rebar settings for a plate element, covering manual segments, main bars, stirrups, double mesh,
 * free stirrups, stirrup editor state and per-bar overrides. Units differ by field, with
 * millimetre and feet suffixes. Every list starts empty, never null.
 */
using System.Collections.Generic;

namespace RalnoVan.Models
{
    // ── PLACA ─────────────────────────────────────────────────────────────────
    public sealed class PlacaSegmento
    {
        /// <summary>
        /// Position and length of the segment are in millimetres.
        /// </summary>
        public double DesdeMm   { get; set; }
        public double LargoMm   { get; set; }
        public int    BarCount  { get; set; } = 4;
        public string BarType   { get; set; } = "";
    }

    public class PlacaRebarConfig
    {
        // ── State ───────────────────────────────────────────────────────────
        public bool                ManualSegments    { get; set; }
        public List<PlacaSegmento> Segmentos          { get; set; } = new List<PlacaSegmento>();
        public List<int>           ZonasConBarras     { get; set; } = new List<int>();   // legacy

        public bool    PlaceWireTies      { get; set; }

        // ── Cover ───────────────────────────────────────────────────────────
        public double Cover               { get; set; } = 40;  // mm
        // ── Main bars (desde diálogo) ───────────────────────────────────────
        public string MainBarType         { get; set; } = "";
        public int    NumberOfBars        { get; set; } = 4;
        public string StirrupBarType      { get; set; } = "";
        /// <summary>
        /// Same default spacing text as RecPinRebarConfig.
        /// </summary>
        public string StirrupSpacing      { get; set; } = "4@0.05, 3@0.10, 2@0.15, R@0.20";
        /// <summary>
        /// These two offsets are in feet, unlike the millimetre fields around them.
        /// </summary>
        public double BarBottomOffsetFt   { get; set; }
        public double BarTopOffsetFt      { get; set; }
        public bool   StirrupBothSides    { get; set; } = true;
        public int    PataModo            { get; set; }
        public double StartHookMm         { get; set; }

        // ── Doble-malla
        public string WebBarType          { get; set; } = "";
        public double WebSpacingMm        { get; set; } = 200;
        public bool   WebTwoCurtains      { get; set; } = true;
        /// <summary>
        /// Off by default, while WebTwoCurtains defaults to true.
        /// </summary>
        public bool   WebEnabled          { get; set; }         // false = una sola malla
        public bool   AutoTrimToBeams     { get; set; } = true;
        public bool   ExtendToFoundation  { get; set; } = true;
        public double FoundationCoverMm   { get; set; } = 50;
        public bool   IncludeLinkedModels { get; set; } = true;

        // Partición con la que nace el host.
        public string Partition { get; set; } = "";

        // Estribos libres.
        public List<CustomStirrup> CustomStirrups { get; set; } = new List<CustomStirrup>();

        // Estado del editor de estribos.
        //   · AutoPerimeterStirrup recalcula el estribo que rodea el muro.
        //   · RemovedStirrupZ recuerda la elevación de cada estribo borrado a mano.
        public bool         AutoPerimeterStirrup { get; set; } = true;
        /// <summary>
        /// Z values of stirrups the user deleted by hand, kept with AutoPerimeterStirrup in the
        /// editor state.
        /// </summary>
        public List<double> RemovedStirrupZ      { get; set; } = new List<double>();

        // Qué tipo lleva cada barra longitudinal. Vacío = MainBarType.
        public List<string> BarTypePerBar { get; set; } = new List<string>();
        public List<double> ManualBarX     { get; set; } = new List<double>();
        public List<double> ManualBarY     { get; set; } = new List<double>();
        /// <summary>
        /// Defaults to true; StartHookMm defaults to 0.
        /// </summary>
        public bool         UseStartHook        { get; set; } = true;
        public List<double> HookDirX            { get; set; } = new List<double>();
        public List<double> HookDirY            { get; set; } = new List<double>();
    }
}

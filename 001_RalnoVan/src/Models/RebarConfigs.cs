/*
 * Plain settings objects for beam, bored pile, column, wall corner and wall end reinforcement,
 * each created with starting defaults. Bar types and shapes are held as name strings, counts as
 * integers and lengths as doubles. None of the classes checks or links its values.
 * ColumnRebarConfig also implements IColumnaApilable, whose OlvidarSeccionManual does nothing
 * here.
 */
namespace RalnoVan.Models
{
    /// <summary>
    /// Configuração da armadura de vigas.
    /// </summary>
    public class BeamRebarConfig
    {
        /// <summary>
        /// Works together with CustomLegMm. That value keeps its default of 300 whether or not this
        /// flag is set, so turning the flag on without setting a length uses 300.
        /// </summary>
        public bool UseCustomLeg { get; set; }
        public double CustomLegMm { get; set; } = 300;
        /// <summary>
        /// The added-bar counts start at zero, while TopMainCount and BotMainCount start at 3. A
        /// new beam config therefore describes three main bars top and bottom and no added bars.
        /// </summary>
        public int TopAddCount { get; set; }
        public int BotAddCount { get; set; }
        public double Cover { get; set; } = 30;
        public string TopMainDiameter { get; set; } = "";
        public string TopMainShape { get; set; } = "";
        public int TopMainCount { get; set; } = 3;
        public string TopAddDiameter { get; set; } = "";
        public string TopAddShape { get; set; } = "";
        public string BotMainDiameter { get; set; } = "";
        public string BotMainShape { get; set; } = "";
        public int BotMainCount { get; set; } = 3;
        public string BotAddDiameter { get; set; } = "";
        public string BotAddShape { get; set; } = "";
        public string StirrupDiameter { get; set; } = "";
        public string StirrupShape { get; set; } = "";
        /// <summary>
        /// Spacing is one string of comma-separated count@value entries, with a final R@ entry in
        /// place of a count. The default lists four groups and then R. Nothing in this class parses
        /// or checks the text, so any string is stored as given.
        /// </summary>
        public string StirrupSpacing { get; set; } = "4@0.05, 3@0.10, 2@0.15, 1@0.17, R@0.20";
        public bool StirrupBothSides { get; set; } = true;
    }

    /// <summary>
    /// Configuração da armadura de estacas escavadas.
    /// </summary>
    public class BorePileRebarConfig
    {
        public double Cover { get; set; } = 75;
        public string MainBarType { get; set; } = "";
        public string MainBarShape { get; set; } = "";
        public int NumberOfBars { get; set; } = 8;
        public string SpiralBarType { get; set; } = "";
        public string SpiralShape { get; set; } = "";
        public double SpiralSpacing { get; set; } = 150;
    }

    /// <summary>
    /// Configuração da armadura de pilares.
    /// </summary>
    public class ColumnRebarConfig : IColumnaApilable
    {
        /// <summary>
        /// This is the only property here named in feet. Cover and the other lengths carry no unit
        /// in their names.
        /// </summary>
        public double BarBottomOffsetFt { get; set; }
        public bool StackContinuous { get; set; } = true;
        public bool IncludeLinkedModels { get; set; }
        public bool UseStartHook { get; set; } = true;
        /// <summary>
        /// StartHookMm starts at zero even though UseStartHook starts true, so a new config asks
        /// for a start hook with no length set.
        /// </summary>
        public double StartHookMm { get; set; }

        /// <summary>A rectangular column keeps no hand edits of its section: nothing to drop.</summary>
        public void OlvidarSeccionManual() { }

        /// <summary>
        /// IsTopColumn starts false and ExtendToFoundation starts true. Both are plain flags that
        /// this class never reads.
        /// </summary>
        public bool IsTopColumn { get; set; }
        public bool ExtendToFoundation { get; set; } = true;
        public double Cover { get; set; } = 30;
        public string MainBarType { get; set; } = "";
        public string MainBarShape { get; set; } = "";
        public int NumberOfBars { get; set; } = 4;
        public string StirrupBarType { get; set; } = "";
        public string StirrupShape { get; set; } = "";
        public string StirrupSpacing { get; set; } = "4@0.05, 3@0.10, 2@0.15, 1@0.17, R@0.20";
        public bool StirrupBothSides { get; set; } = true;
    }

    /// <summary>
    /// Configuração da armadura de cantos de parede.
    /// </summary>
    public class CornerWallRebarConfig
    {
        public string RebarType { get; set; } = "";
        /// <summary>
        /// The default partition text differs between CornerWallRebarConfig and EndWallRebarConfig,
        /// which keeps the two kinds of bars apart by that value.
        /// </summary>
        public string Partition { get; set; } = "Wall-Corner";
        public double Cover { get; set; } = 25;
        public double Spacing { get; set; } = 200;
        public double LegLength { get; set; } = 400;
        /// <summary>
        /// LegLength keeps its default of 400 while AutoLegLength is true. The class stores both
        /// and does not choose between them.
        /// </summary>
        public bool AutoLegLength { get; set; } = true;
    }

    /// <summary>
    /// Configuração da armadura de extremidades de parede.
    /// </summary>
    public class EndWallRebarConfig
    {
        public string RebarType { get; set; } = "";
        public string RebarShape { get; set; } = "";
        public string Partition { get; set; } = "Wall-End";
        public double Cover { get; set; } = 25;
        public double Spacing { get; set; } = 200;
        public double BendLength { get; set; } = 400;
        /// <summary>
        /// Both the bend-length pair and BothSides start enabled. This mirrors the corner config's
        /// AutoLegLength, though only the end config has a BothSides flag.
        /// </summary>
        public bool AutoBendLength { get; set; } = true;
        public bool BothSides { get; set; } = true;
    }
}

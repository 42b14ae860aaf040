namespace RalnoVan.Models
{
    /// <summary>
    /// Configuración de armado para zapatas (footings).
    /// Soporta: barras L personalizadas, lateral (0-N), columna, capas top/bottom con espaciamiento.
    /// </summary>
    public class FootingRebarConfig
    {
        // ─── PESTAÑA 1: BARRAS L PERSONALIZADAS ───
        /// <summary>Habilita barras L en el lecho superior.</summary>
        public bool TopCustomLeg { get; set; } = false;

        /// <summary>Habilita barras L en el lecho inferior.</summary>
        public bool BottomCustomLeg { get; set; } = false;

        // ─── PESTAÑA 2: LATERAL ───
        /// <summary>Habilita armado lateral (barras en cara lateral de zapata).</summary>
        public bool EnableSideRebar { get; set; } = false;

        /// <summary>Número de barras laterales por cara.</summary>
        public int SideNumberOfBars { get; set; } = 2;

        // ─── PESTAÑA 3: COLUMNA DE AMARRE ───
        /// <summary>Habilita refuerzo de columna dentro de zapata.</summary>
        public bool EnableColumnRebar { get; set; } = false;

        /// <summary>Cobertura de la columna (mm).</summary>
        public double ColumnCover { get; set; } = 40.0;

        /// <summary>Tipo de varilla para barras longitudinales de columna.</summary>
        public string ColumnMainBarDia { get; set; } = "";

        /// <summary>Número total de barras longitudinales de columna.</summary>
        public int ColumnTotalBars { get; set; } = 6;

        /// <summary>Tipo de varilla para estribos de columna.</summary>
        public string ColumnStirrupDia { get; set; } = "";

        /// <summary>Espaciamiento de estribos de columna (mm).</summary>
        public double ColumnStirrupSpacing { get; set; } = 200;

        // ─── COBERTURAS ───
        /// <summary>Cobertura superior inicial (mm).</summary>
        public double TopCover { get; set; } = 50.0;

        /// <summary>Cobertura lateral inicial (mm).</summary>
        public double SideCover { get; set; } = 50.0;

        // ─── PARÁMETROS LATERALES ───
        /// <summary>Tipo de varilla para barras laterales.</summary>
        public string SideBarDiameter { get; set; } = "";

        /// <summary>Forma de barra lateral.</summary>
        public string SideShape { get; set; } = "";

        // ─── COBERTURAS ───
        /// <summary>Cobertura inferior inicial (mm).</summary>
        public double BottomCover { get; set; } = 75.0;

        // ─── CAPA TOP ───
        public bool EnableTopLayer { get; set; } = true;

        /// <summary>Tipo de varilla para capa superior.</summary>
        public string TopBarDiameter { get; set; } = "";

        /// <summary>Forma de barra superior.</summary>
        public string TopShape { get; set; } = "";

        /// <summary>Espaciamiento de barras superiores (mm).</summary>
        public double TopSpacing { get; set; } = 150;

        /// <summary>Dimensión de la pata/brazo de la L personalizada (mm).</summary>
        public double TopCustomLegValue { get; set; } = 300;

        // ─── CAPA BOTTOM ───
        public bool EnableBottomLayer { get; set; } = true;

        /// <summary>Tipo de varilla para capa inferior.</summary>
        public string BottomBarDiameter { get; set; } = "";

        /// <summary>Forma de barra inferior.</summary>
        public string BottomShape { get; set; } = "";

        /// <summary>Espaciamiento de barras inferiores (mm).</summary>
        public double BottomSpacing { get; set; } = 150;

        /// <summary>Dimensión de la pata/brazo de la L personalizada (mm).</summary>
        public double BottomCustomLegValue { get; set; } = 300;
    }

    /// <summary>
    /// Configuración de armado para pedestales (rebar pins).
    /// Diámetro único de varilla; forma de barra; estribos con espaciamiento.
    /// </summary>
    public class PinRebarConfig
    {
        /// <summary>Tipo de varilla (ej: "3/8\"", "1/2\"").</summary>
        public string BarDiameter { get; set; } = "";

        /// <summary>Forma de la barra.</summary>
        public string RebarShape { get; set; } = "";

        /// <summary>Espaciamiento string que puede ser: "R@0.10" (solo escalera) o "4@0.05, 3@0.10, 2@0.15, 1@0.17, R@0.20" (flexible).</summary>
        public string StirrupSpacing { get; set; } = "4@0.05, 3@0.10, 2@0.15, 1@0.17, R@0.20";

        /// <summary>Aplicar estribos en ambos lados.</summary>
        public bool StirrupBothSides { get; set; } = true;
    }

    /// <summary>
    /// Configuración de columnas circulares.
    /// Barras longitudinales y espiral con su forma y espaciamiento.
    /// </summary>
    public class RoundColumnRebarConfig : IColumnaApilable
    {
        public double BarBottomOffsetFt { get; set; }
        public bool StackContinuous { get; set; } = true;
        public bool UseStartHook { get; set; } = true;
        public double StartHookMm { get; set; }

        /// <summary>A round column keeps no hand edits of its section: nothing to drop.</summary>
        public void OlvidarSeccionManual() { }

        /// <summary>True = columna superior. False = inferior.</summary>
        public bool IsTopColumn { get; set; } = false;

        /// <summary>Cobertura lateral inicial (mm).</summary>
        public double Cover { get; set; } = 30.0;

        // ─── BARRAS LONGITUDINALES ───
        /// <summary>Barras verticales longitudinales.</summary>
        public string MainBarType { get; set; } = "";

        /// <summary>Forma de barra principal.</summary>
        public string MainBarShape { get; set; } = "";

        /// <summary>Número de barras principales.</summary>
        public int NumberOfBars { get; set; } = 8;

        // ─── ESPIRAL ───
        /// <summary>Estribo en espiral.</summary>
        public string SpiralBarType { get; set; } = "";

        /// <summary>Forma del espiral.</summary>
        public string SpiralShape { get; set; } = "";

        /// <summary>Espaciamiento de espiral (string).</summary>
        public string StirrupSpacing { get; set; } = "4@0.05, 3@0.10, 2@0.15, 1@0.17, R@0.20";

        /// <summary>Aplicar espiral en ambos lados.</summary>
        public bool StirrupBothSides { get; set; } = true;
    }

    /// <summary>
    /// Configuración de armado para losas (slabs).
    /// Soporta: cobertura, dos capas (superior e inferior), espaciamiento cuadrado.
    /// </summary>
    public class SlabRebarConfig
    {
        /// <summary>Cobertura inicial a la cara (mm).</summary>
        public double Cover { get; set; } = 25.0;

        // ─── CAPA SUPERIOR ───
        /// <summary>Habilita capa superior.</summary>
        public bool EnableTopLayer { get; set; } = true;

        /// <summary>Tipo de varilla en capa superior.</summary>
        public string TopDiameter { get; set; } = "";

        /// <summary>Forma de barra superior.</summary>
        public string TopShape { get; set; } = "";

        /// <summary>Espaciamiento cuadrado en capa superior (mm).</summary>
        public double TopSpacing { get; set; } = 200;

        // ─── CAPA INFERIOR ───
        /// <summary>Habilita capa inferior.</summary>
        public bool EnableBottomLayer { get; set; } = true;

        /// <summary>Tipo de varilla en capa inferior.</summary>
        public string BotDiameter { get; set; } = "";

        /// <summary>Forma de barra inferior.</summary>
        public string BotShape { get; set; } = "";

        /// <summary>Espaciamiento cuadrado en capa inferior (mm).</summary>
        public double BotSpacing { get; set; } = 200;

        /// <summary>Capas de bastones, en X o en Y.</summary>
        public static bool EsBaston(SlabLayer capa) => capa == SlabLayer.BastonAlongX || capa == SlabLayer.BastonAlongY;

        /// <summary>Capas superiores, en X o en Y.</summary>
        public static bool EsSuperior(SlabLayer capa) => capa == SlabLayer.TopAlongX || capa == SlabLayer.TopAlongY;
    }

    /// <summary>
    /// Configuración de armado para muros (walls).
    /// Soporta: cobertura, una u dos capas opcionales, un tipo de varilla para ambas caras.
    /// </summary>
    public class WallRebarConfig
    {
        public bool EnableHorizontal { get; set; } = true;
        public bool EnableVertical { get; set; } = true;
        /// <summary>Cobertura libre a las caras (mm).</summary>
        public double Cover { get; set; } = 25.0;

        /// <summary>Habilita si el refuerzo se aplica a una o dos capas.</summary>
        public bool TwoLayers { get; set; } = true;

        // ─── GEOMETRÍA Y VARILLA ───
        /// <summary>Diámetro/tipo de varilla para la capa o capas.</summary>
        public string Diameter { get; set; } = "";

        /// <summary>Forma de barra.</summary>
        public string Shape { get; set; } = "";

        /// <summary>Espaciamiento en mm.</summary>
        public double Spacing { get; set; } = 200;
    }
}

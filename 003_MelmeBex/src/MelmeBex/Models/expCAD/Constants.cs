/*
 * Defines the export module's option enums and its fixed strings. The enums choose the target
 * program, file format, kind of exported item, per-item outcome, unit, DWG release and layer
 * scheme. Constants holds the ribbon button texts, default values and dialog messages. Every enum
 * here uses implicit values in declaration order, so the first member of each is its default.
 */
namespace MelmeBex.Models.expCAD
{
    #region Enums

    
    /// <summary>
    /// AutoCAD is 0, so a target never assigned reads as AutoCAD.
    /// </summary>
    public enum ExportTarget
    {
        AutoCAD,
        Civil3D
    }

    public enum ExportFormat
    {
        DWG,
        DXF
    }

    public enum ExportableItemType
    {
        FloorPlan,
        CeilingPlan,
        Section,
        Elevation,
        Detail,
        ThreeD,
        Sheet,
        Drafting,
        AreaPlan,
        Legend
    }

    /// <summary>
    /// Outcome of each exported item, from Pending at 0 to Skipped at 5. A status never assigned
    /// reads as Pending.
    /// </summary>
    public enum ExportStatus
    {
        Pending,
        InProgress,
        Success,
        Warning,
        Failed,
        Skipped
    }

    public enum ExportUnit
    {
        Meters,
        Centimeters,
        Millimeters,
        Feet,
        Inches
    }

    /// <summary>
    /// Listed newest first: AutoCAD2018 is 0 and the default, and AutoCAD2007 is 3. Each summary
    /// names the releases that share that DWG format.
    /// </summary>
    public enum DwgVersion
    {
        /// <summary>DWG 2018/2021/2022/2023/2024</summary>
        AutoCAD2018,
        /// <summary>DWG 2013/2014/2015/2016/2017</summary>
        AutoCAD2013,
        /// <summary>DWG 2010/2011/2012</summary>
        AutoCAD2010,
        /// <summary>DWG 2007/2008/2009</summary>
        AutoCAD2007
    }

    public enum LayerMappingStrategy
    {
        ByCategory,
        AIA,
        ISO13567,
        Custom
    }



    #endregion

    #region Constants

    /// <summary>
    /// The members are const, so other assemblies copy these values into themselves when they are
    /// built. A changed value reaches them only after they are rebuilt.
    /// </summary>
    public static class Constants
    {
        public const string VERSION = "1.0.0";
        public const string BUILD_DATE = "2026-04-07";
        public const string MODULE_NAME = "expCAD";

        // Revit integration
        public const string RIBBON_TAB_NAME = "Evvilin";
        public const string RIBBON_PANEL_NAME = "Modelado";
        public const string BUTTON_NAME = "expCAD";
        public const string BUTTON_TOOLTIP = "Exporta vistas y planos desde Revit hacia AutoCAD o Civil 3D";
        /// <summary>
        /// Literals joined with + still form one constant string, and each \n becomes a line break
        /// when the text is shown.
        /// </summary>
        public const string BUTTON_DESCRIPTION = 
            "API Enterprise para exportar documentos de Revit a formato DWG/DXF:\n\n" +
            "FUNCIONALIDADES:\n" +
            "• Exportación de vistas individuales o por lotes\n" +
            "• Exportación de planos completos (Sheets)\n" +
            "• Configuración granular de capas por categoría\n" +
            "• Presets profesionales para AutoCAD y Civil 3D\n" +
            "• Mapeo inteligente de líneas, tramas y fuentes\n" +
            "• Soporte DWG 2018/2013/2010/2007\n" +
            "• Historial de exportaciones recientes\n\n" +
            "Desarrollado por Nexora Ingeniería";

        // Default settings
        public const double DEFAULT_LINE_SCALE = 1.0;

        public const int LOG_RETENTION_DAYS = 30;

        /// <summary>
        /// Nested inside Constants, so callers write Constants.Messages.NO_DOCUMENT.
        /// </summary>
        public static class Messages
        {
            public const string WARNING_TITLE = "expCAD — Advertencia";
            public const string ERROR_TITLE = "expCAD — Error";
            public const string SUCCESS_TITLE = "expCAD — Éxito";
            public const string NO_DOCUMENT = "No hay un documento de Revit abierto.";
            public const string EXPORT_PARTIAL = "Exportación completada con advertencias.";
            public const string EXPORT_FAILED = "La exportación falló. Revise los detalles de error.";
        }
    }
    #endregion
}

/*
 * Shared constants for the grid-based element location tool: ribbon labels, the JSON settings file
 * and its folder, column-length limits with foot–metre factors, the transaction name, dialog
 * titles, first-run JSON defaults and the log timestamp format. Every value is const, so it is
 * compiled into calling code, and a change only takes effect once those callers are rebuilt.
 */
namespace MelmeBex.Models.GridN8
{
    /// <summary>
    /// Constantes compartidas de la herramienta GridN8 (Localizar).
    /// </summary>
    public static class Constants
    {
        #region Product Information
        public const string COMPANY_NAME = "Evvilin";
        public const string APP_NAME = "Grid";
        public const string APP_VERSION = "1.0.0";

        public const string RIBBON_TAB_NAME = "Evvilin";
        public const string RIBBON_PANEL_NAME = "Localizar";
        public const string NAMESPACE = "GridN8";
        #endregion

        #region Operation Settings
        public const string BUTTON_TOOLTIP = "Localizar elementos segun las grillas";
        #endregion

        #region Configuration
        public const string JSON_FILE_NAME = "GridN8.json";
        public const string CONFIG_SUBDIRECTORY = "PrineRa";
        #endregion

        #region Column Length Settings
        /// <summary>
        /// MIN_COLUMN_LENGTH and MAX_COLUMN_LENGTH bound the column length setting, and the JSON
        /// default of 30 lies inside this range.
        /// </summary>
        public const int MIN_COLUMN_LENGTH = 1;
        public const int MAX_COLUMN_LENGTH = 9999;
        public const double FEET_TO_METERS = 0.3048;
        /// <summary>
        /// METERS_TO_FEET is the reciprocal of FEET_TO_METERS, 1 / 0.3048. For example, 30 m ×
        /// 3.2808 ≈ 98.43 ft, and 98.43 × 0.3048 ≈ 30 m takes it back.
        /// </summary>
        public const double METERS_TO_FEET = 3.280839895013123;
        #endregion

        #region Transaction Names
        /// <summary>
        /// This name is passed to the Revit transaction, and Revit shows it in the undo list.
        /// </summary>
        public const string TRANSACTION_NAME = "GridN8 - Localizar Elementos";
        #endregion

        #region User Messages
        public static class DialogTitles
        {
            public const string ERROR = "Error - GridN8";
            public const string WARNING = "Advertencia - GridN8";
            public const string INFO = "Información - GridN8";
            public const string SUCCESS = "Operación Exitosa - GridN8";
        }
        #endregion

        #region JSON Defaults
        public static class JsonDefaults
        {
            /// <summary>
            /// Yes/no settings are stored as the strings "Si" and "No" rather than as booleans, so
            /// code that reads them has to compare text.
            /// </summary>
            public const string CHECK_ONE_PARAMETER = "Si";
            public const string CHECK_TWO_PARAMETER = "No";
            public const string CB_HV_DEFAULT = "Comentarios";
            public const string CB_H_DEFAULT = "Eje Horizontal";
            public const string CB_V_DEFAULT = "Eje Vertical";
            public const int COLUMN_LENGTH_DEFAULT = 30;
            public const string FORMATO_SOLO_EJES = "Si";
        }
        #endregion

        #region Symbols
        public static class Symbols
        {
            public const string SUCCESS = "";
            public const string ERROR = "";
            public const string WARNING = "";
            public const string INFO = "";
            public const string START = "";
            public const string COMPLETE = "";
            public const string FILE = "";
            public const string FOLDER = "";
            public const string LOCATION = "";
            public const string STATS = "";
        }
        #endregion

        #region Logging
        /// <summary>
        /// The pattern uses a 24-hour clock (HH) and millisecond precision (fff).
        /// </summary>
        public const string LOG_TIMESTAMP_FORMAT = "yyyy-MM-dd HH:mm:ss.fff";
        #endregion
    }
}

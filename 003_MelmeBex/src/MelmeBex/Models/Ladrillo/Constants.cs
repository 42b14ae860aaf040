/*
 * Gathers fixed values in nested static classes: application name and version strings, metre–foot
 * conversion, size and count limits for slabs, message titles and a rebar splice factor. Units
 * converts between metres, in which the pieces store their sizes, and feet, the Revit API's
 * internal length unit. A 0.20 m slab becomes 0.20 × 3.2808 ≈ 0.656 ft, and FeetToMeters reverses
 * this with the exact factor 0.3048. Limits are in metres, square metres and piece counts, and the
 * warning count of 10000 sits below the hard maximum of 50000.
 */
using Autodesk.Revit.DB;

namespace MelmeBex.Models.Ladrillo
{
    /// <summary>
    /// Constantes y configuraciones centralizadas
    /// </summary>
    public static class Constants
    {
        #region Versioning

        /// <summary>
        /// Versión actual de la aplicación
        /// </summary>
        public const string APP_VERSION = "3.0.0";

        /// <summary>
        /// Nombre de la aplicación
        /// </summary>
        public const string APP_NAME = "EVVILIN Ladrillo Enterprise";

        /// <summary>
        /// Fecha del último build
        /// </summary>
        public const string BUILD_DATE = "2025-12";

        #endregion

        #region Unit Conversion Constants

        /// <summary>
        /// Conversión entre metros y pies
        /// </summary>
        public static class Units
        {
            /// <summary>
            /// Metros a pies (1 m = 3.280839895013123 ft)
            /// </summary>
            public const double METERS_TO_FEET = 3.280839895013123;

            /// <summary>
            /// Pies a metros (1 ft = 0.3048 m)
            /// </summary>
            public const double FEET_TO_METERS = 0.3048;

            /// <summary>
            /// Convierte metros a pies
            /// </summary>
            public static double MetersToFeet(double meters) => meters * METERS_TO_FEET;

            /// <summary>
            /// Convierte pies a metros
            /// </summary>
            public static double FeetToMeters(double feet) => feet * FEET_TO_METERS;
        }

        #endregion

        #region Geometry Limits

        /// <summary>
        /// Valores límite para validación de geometría
        /// </summary>
        public static class Limits
        {
            /// <summary>
            /// Dimensión mínima válida para una losa (m)
            /// </summary>
            public const double MIN_SLAB_DIMENSION = 0.5; // 0.5 m

            /// <summary>
            /// Dimensión máxima válida para una losa (m)
            /// </summary>
            public const double MAX_SLAB_DIMENSION = 50; // 50 m

            /// <summary>
            /// Área mínima útil
            /// </summary>
            public const double MIN_SLAB_AREA = 1; // 1 m²

            /// <summary>
            /// Área máxima
            /// </summary>
            public const double MAX_SLAB_AREA = 2500; // 2500 m²

            /// <summary>
            /// Cantidad máxima ladrillos en una losa
            /// </summary>
            public const int MAX_BRICKS_PER_SLAB = 50000;

            /// <summary>
            /// Cantidad recomendada antes de advertencia
            /// </summary>
            public const int WARNING_BRICKS_THRESHOLD = 10000;
        }

        #endregion

        #region Display Messages

        /// <summary>
        /// Mensajes comunes del usuario
        /// </summary>
        public static class Messages
        {
            /// <summary>
            /// Messages.APP_NAME holds a different string from Constants.APP_NAME under the same
            /// name, so code inside Messages that writes APP_NAME gets this one. Code elsewhere
            /// must qualify the name to pick the right one.
            /// </summary>
            public const string APP_NAME = "Ladrillo - Losa Aligerada Enterprise";
            public const string VENDOR = "EVVILIN";
            /// <summary>
            /// These are the Spanish title strings for warning, error, success and information
            /// messages, kept in one place so their wording can change without touching any caller.
            /// </summary>
            public const string WARNING_TITLE = "Advertencia";
            public const string ERROR_TITLE = "Error";
            public const string SUCCESS_TITLE = "Éxito";
            public const string INFO_TITLE = "Información";
        }

        #endregion

        #region Rebar Configuration Defaults

        /// <summary>
        /// Valores por defecto para refuerzos
        /// </summary>
        public static class RebarDefaults
        {
            /// <summary>
            /// Factor de empalme clase B
            /// </summary>
            public const double SPLICE_FACTOR_CLASE_B = 40.0;
        }

        #endregion
    }
}

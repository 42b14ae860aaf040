/*
 * Defaults, unit factors and transaction names for wall creation, grouped by purpose in nested
 * static classes. The tolerance is in metres and the dilation in inches, while Revit works in feet
 * internally, so both have to be converted. For example, 0.05 m × 3.2808 ≈ 0.164 ft, and 1 in is
 * 1/12 ≈ 0.0833 ft.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace MelmeBex.Models.Muros
{
    #region Constants

    /// <summary>
    /// Constantes y configuraciones por defecto para la operación de transición de muros
    /// </summary>
    public static class Constants
    {
        #region Default Values

        /// <summary>
        /// Valores predeterminados para el cálculo de perímetros
        /// </summary>
        public static class Defaults
        {
            /// <summary>
            /// Tolerancia por defecto para la detección de superposición (metros)
            /// </summary>
            public const double TOLERANCE = 0.05;

            /// <summary>
            /// Dilatación/contracción por defecto (pulgadas)
            /// </summary>
            public const double DILATION_INCHES = 1.0;
        }
        #endregion

        #region Unit Conversions

        /// <summary>
        /// Factores de conversión de unidades
        /// </summary>
        public static class UnitConversion
        {
            /// <summary>
            /// Conversión de pies a metros
            /// </summary>
            public const double FEET_TO_M = 0.3048;

            /// <summary>
            /// Conversión de metros a pies
            /// </summary>
            public const double M_TO_FEET = 3.280839895013123;
        }
        #endregion

        #region Transaction Names

        /// <summary>
        /// Nombres de transacción para las operaciones en Revit
        /// </summary>
        public static class TransactionNames
        {
            /// <summary>
            /// Revit shows transaction names in its undo and redo lists, so changing these changes
            /// what users see there.
            /// </summary>
            public const string CREATE_WALLS = "EVVILIN - Crear Muros";
            public const string CREATE_PORTICO = "EVVILIN - Crear Sistema Aporticado";
        }


        #endregion
    }

    #endregion
}

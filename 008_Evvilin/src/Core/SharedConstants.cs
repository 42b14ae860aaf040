/*
 * Keeps shared parameter names, the split marker, the error title and the split ratio bounds as
 * constants, so callers match the same exact strings.
 */
namespace Core
{
    /// <summary>
    /// Unified constants for structural hosting logic, preventing hardcoded strings across the app.
    /// </summary>
    public static class SharedConstants
    {
        public const string PARAM_NIVEL_SUPERIOR = "Nivel superior";
        public const string PARAM_NIVEL_REFERENCIA = "Nivel de referencia";
        public const string PARAM_SPLIT_COLUMN = "SPLIT COLUMN";
        public const string SPLIT_VALUE_NUDO = "Nudo";
        public const string ERROR_TITLE = "Fabrikam Ingenieria - Error";

        // Split ratio bounds to guarantee physical structural connections
        public const double MIN_SPLIT_RATIO = 0.01;
        /// <summary>
        /// Together with MIN_SPLIT_RATIO this bounds a ratio to 0.01 through 0.99, keeping it off 0
        /// and 1.
        /// </summary>
        public const double MAX_SPLIT_RATIO = 0.99;
    }
}

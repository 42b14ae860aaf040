/*
 * Holds fixed names, the factors that convert Revit's imperial units to metric, and the per-user
 * settings paths under the roaming application data folder.
 */
using System;
using System.IO;

namespace MelmeBex.Models.Cuantificacion
{
    public static class Constants
    {
        // Revit nomenclature
        public const string MODULE_NAME = "Cuantificacion";
        public const string PARAM_GROUP = "EVVILIN_Cuantificacion";
        /// <summary>
        /// Revit stores lengths internally in feet, so lengths, areas and volumes are converted
        /// with 0.3048, its square and its cube.
        /// </summary>
        public const double FEET_TO_METERS = 0.3048;
        public const double SQFEET_TO_SQMETERS = 0.092903040;
        public const double CUBFEET_TO_CUBMETERS = 0.028316846592;

        // Paths
        public static readonly string SETTINGS_DIR = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "EVVILIN", "Cuantificacion");
        /// <summary>
        /// The settings, log and shared parameter paths all sit under SETTINGS_DIR, which is
        /// resolved once when the class is first used.
        /// </summary>
        public static readonly string SETTINGS_FILE = Path.Combine(SETTINGS_DIR, "settings.json");
        public static readonly string LOG_DIR = Path.Combine(SETTINGS_DIR, "Logs");
        public static readonly string SHARED_PARAM_FILE = Path.Combine(SETTINGS_DIR, "EVVILIN_SharedParameters.txt");
    }
}

/*
 * Fixed texts for the finishes tool: version, application name, vendor and the titles of message
 * dialogs.
 */
namespace MelmeBex.Models.Acabados
{
    public static class Constants
    {
        public const string APP_VERSION = "1.0.0";

        /// <summary>
        /// Title strings are Spanish text, including accented characters.
        /// </summary>
        public static class Messages
        {
            public const string APP_NAME = "Acabados - Pisos y Muros";
            public const string VENDOR = "TELBEVEL SAC";
            public const string WARNING_TITLE = "Advertencia";
            public const string ERROR_TITLE = "Error";
            public const string SUCCESS_TITLE = "Éxito";
            public const string INFO_TITLE = "Información";
        }
    }
}

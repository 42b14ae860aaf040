/*
 * Named texts of the BIM quality check, looked up through Lang under their own names as keys.
 */
namespace Evvilin.Structural.Localization
{
    public static class Loc
    {
        /// <summary>
        /// Each property calls Lang.Get on every read and caches nothing here. The key is the
        /// member's own name through nameof, so renaming a member also changes the key it looks up.
        /// </summary>
        public static string BimQuality_Operacion => Lang.Get(nameof(BimQuality_Operacion));
        public static string BimQuality_VerificandoNomenclatura => Lang.Get(nameof(BimQuality_VerificandoNomenclatura));
        public static string BimQuality_VerificandoParametros => Lang.Get(nameof(BimQuality_VerificandoParametros));
        public static string BimQuality_DetectandoDuplicados => Lang.Get(nameof(BimQuality_DetectandoDuplicados));
        public static string BimQuality_VerificandoMateriales => Lang.Get(nameof(BimQuality_VerificandoMateriales));
        /// <summary>
        /// The looked-up text is used as a composite format, with the errors as {0} and the
        /// warnings as {1}. A text that uses an index above {1} makes string.Format throw a
        /// FormatException.
        /// </summary>
        public static string BimQuality_Completada(int errores, int advertencias) => string.Format(Lang.Get(nameof(BimQuality_Completada)), errores, advertencias);
        public static string BimQuality_ErrorVerificarCalidad => Lang.Get(nameof(BimQuality_ErrorVerificarCalidad));
        /// <summary>
        /// The finding count goes in as {0}.
        /// </summary>
        public static string BimQuality_ResultadoHallazgos(int hallazgos) => string.Format(Lang.Get(nameof(BimQuality_ResultadoHallazgos)), hallazgos);
        public static string GEN_LblSinNivel => Lang.Get(nameof(GEN_LblSinNivel));
        public static string GEN_LblSinUbicacion => Lang.Get(nameof(GEN_LblSinUbicacion));
    }
}

/*
 * Quantity-takeoff preferences: the global ones (prefix, totals, summary mode, company, logo,
 * specialist) go to settings.json; the project data are kept in the model (JsonSettingsRepository).
 */
namespace MelmeBex.Models.Cuantificacion
{
    /// <summary>
    /// The class holds the preferences as settable properties and does no checking, so any property
    /// can be given any value, null included, after construction.
    /// </summary>
    public class AppSettings
    {
        /// <summary>
        /// Every string property except this one starts empty, so a fresh instance holds no null
        /// strings.
        /// </summary>
        public string Prefijo { get; set; } = "TELVIVIO";
        public bool IncluirTotales { get; set; } = true;
        /// <summary>
        /// Resumen has no initializer, so it starts false, while IncluirTotales starts true.
        /// </summary>
        public bool Resumen { get; set; }
        public string EmpresaNombre { get; set; } = string.Empty;
        public string LogoPath { get; set; } = string.Empty;
        public string Especialista { get; set; } = string.Empty;

        /// <summary>
        /// The project fields start as empty strings too, so an unset field reads as "" rather than
        /// null.
        /// </summary>
        public string ClienteNombre { get; set; } = string.Empty;
        public string HojaNumero { get; set; } = string.Empty;
        public string CodigoProyecto { get; set; } = string.Empty;
        public string Partida { get; set; } = string.Empty;
        public string PlantillaVista { get; set; } = string.Empty;
        public string Ubicacion { get; set; } = string.Empty;
        public string FaseProyecto { get; set; } = string.Empty;
        public string RevisadoPor { get; set; } = string.Empty;
        public string AprobadoPor { get; set; } = string.Empty;
        public string Revision { get; set; } = string.Empty;
        public string NormaMedicion { get; set; } = string.Empty;
    }
}

/*
 * Switches for each structural validation check, all on by default, plus the connection tolerance
 * in feet.
 */
namespace Evvilin.Structural.Models.StructuralIntelligence
{
    /// <summary>
    /// Configuración de checks de validación (TRUE por defecto)
    /// </summary>
    public sealed class ConfiguracionValidacionDto
    {
        public bool ValidarConexiones { get; set; } = true;
        public bool ValidarFundaciones { get; set; } = true;
        public bool ValidarNiveles { get; set; } = true;
        public bool ValidarDimensiones { get; set; } = true;
        /// <summary>
        /// Defaults to 0.15 m expressed in feet.
        /// </summary>
        public double ToleranciaConexionFt { get; set; } = SIConstants.ToleranciaConexionFt;
    }
}

/*
 * Keeps the shared splice settings and their defaults in an abstract base. The two sealed
 * subclasses add nothing, so the only thing that tells a cranked-lap config from a point-lap one
 * is the runtime type.
 */
namespace RalnoVan.Models
{
    /// <summary>
    /// Datos de empalme compartidos entre el acodado y el simple.
    /// </summary>
    public abstract class EmpalmeConfig
    {
        /// <summary>
        /// Defaults to Acodado in both subclasses, PointLapConfig included, until a caller sets it.
        /// </summary>
        public TipoEmpalme Tipo { get; set; } = TipoEmpalme.Acodado;
        public double TraslapeDiametros { get; set; } = 40.0;
        public double HolguraMm { get; set; }
        public double Pendiente { get; set; } = 6.0;
        public bool AcodarLaOtra { get; set; }

        /// <summary>
        /// Protected, so only derived types such as the two below can be created.
        /// </summary>
        protected EmpalmeConfig() { }
    }

    /// <summary>
    /// Configuración del empalme acodado de una barra secundaria.
    /// </summary>
    public sealed class CrankLapConfig : EmpalmeConfig
    {
        public CrankLapConfig() { }
    }

    /// <summary>
    /// Configuración del empalme simple de una barra secundaria.
    /// </summary>
    public sealed class PointLapConfig : EmpalmeConfig
    {
        public PointLapConfig() { }
    }
}

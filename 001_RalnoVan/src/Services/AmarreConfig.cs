/*
 * The stored wire-tie settings: tie type, wire gauge number and whether every crossing or every
 * other one is tied. Kept with the other settings (EvvilinSettings); the selector saves on every
 * change and the tie service reads them at each run.
 */
using RalnoVan.Helpers;

namespace RalnoVan.Services
{
    public sealed class AmarreConfig
    {
        public enum PatronAmarre
        {
            Todas,
            Alternadas
        }

        public AmarreAlambre.TipoAmarre Tipo { get; set; } = AmarreAlambre.TipoAmarre.Simple;
        /// <summary>Número de calibre del alambre (16 por defecto).</summary>
        public int Calibre { get; set; } = 16;
        public PatronAmarre Patron { get; set; } = PatronAmarre.Todas;

        public static AmarreConfig Cargar() => EvvilinSettings.Load<AmarreConfig>();

        public void Guardar() => EvvilinSettings.Save(this);
    }
}

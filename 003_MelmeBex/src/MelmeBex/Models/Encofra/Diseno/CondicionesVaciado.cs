/*
 * Holds the pour conditions: rate in metres per hour, temperature, height, density, form type and
 * concrete chemistry, with defaults for a 3 m wall.
 */
namespace MelmeBex.Models.Encofra.Diseno
{
    public sealed class CondicionesVaciado
    {
        public double VelocidadVaciadoMH { get; set; } = 2.0;

        public double TemperaturaC { get; set; } = 20.0;

        public double AlturaVaciadoM { get; set; } = 3.0;

        public double DensidadKgM3 { get; set; } = 2400.0;

        public TipoFormaVaciado Forma { get; set; } = TipoFormaVaciado.Muro;

        public QuimicaConcreto Quimica { get; set; } = QuimicaConcreto.TipoIaIIISinRetardante;

        /// <summary>
        /// Throws on a non-positive rate, height or density, and on a temperature at or below -17
        /// °C. The form type and chemistry are not checked.
        /// </summary>
        public void Validar()
        {
            if (VelocidadVaciadoMH <= 0.0) throw new System.ArgumentOutOfRangeException(nameof(VelocidadVaciadoMH));
            if (TemperaturaC <= -17.0) throw new System.ArgumentOutOfRangeException(nameof(TemperaturaC), "T debe estar por encima de -17 °C (0 °F).");
            if (AlturaVaciadoM <= 0.0) throw new System.ArgumentOutOfRangeException(nameof(AlturaVaciadoM));
            if (DensidadKgM3 <= 0.0) throw new System.ArgumentOutOfRangeException(nameof(DensidadKgM3));
        }
    }
}

/*
 * Counts, for one element, how many recorded values came from the model and how many were assumed,
 * and gives the percentage that is real.
 */
using System.Collections.Generic;

namespace MelmeBex.Models.Metrados
{
    /// <summary>
    /// Calidad de los datos con que se calculó un elemento: cuántos valores salieron del modelo
    /// y cuántos son supuestos.
    /// </summary>
    public sealed class CalidadDatoDto
    {
        public int Total { get; set; }
        public int DesdeModelo { get; set; }
        public int Supuestos { get; set; }
        public int SinMedida { get; set; }
        // Una cuenta por cada fuente registrada; la fuente vacía cuenta como FuenteDato.SinDato.
        public System.Collections.Generic.Dictionary<string, int> PorFuente { get; } =
            new System.Collections.Generic.Dictionary<string, int>();

        /// <summary>
        /// Example: 3 model values out of 4 recorded give 75. With nothing recorded it is 0 rather
        /// than a division by zero.
        /// </summary>
        public double PorcentajeReal => Total > 0 ? (DesdeModelo * 100.0 / Total) : 0;

        /// <summary>
        /// Each call adds one to Total and to exactly one of DesdeModelo or Supuestos, so those two
        /// always add up to Total. SinMedida is counted separately and never touches Total.
        /// </summary>
        public void Registrar(string fuente)
        {
            Total++;
            var clave = string.IsNullOrEmpty(fuente) ? FuenteDato.SinDato : fuente;
            int cuenta;
            PorFuente[clave] = PorFuente.TryGetValue(clave, out cuenta) ? cuenta + 1 : 1;
            if (FuenteDato.EsReal(fuente)) DesdeModelo++;
            else Supuestos++;
        }

        public void RegistrarSinMedida() => SinMedida++;
    }
}

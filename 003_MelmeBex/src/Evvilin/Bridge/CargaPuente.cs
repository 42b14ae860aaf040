/*
 * Holds one bridged load: pattern (default CM), element id, value, Desde to Hasta range, linear
 * flag and origin.
 */
namespace Evvilin.Bridge
{
    public sealed class CargaPuente
    {
        public string Patron = "CM";

        public long Id;

        public double Valor;

        public double Desde;

        public double Hasta = 1.0;

        public bool EsLineal;

        public string Origen = string.Empty;
    }
}

/*
 * Holds one load that BridgeModel writes as a "Q|" line; by default it covers the whole element,
 * from Desde 0 to Hasta 1.
 */
namespace Evvilin.Bridge
{
    /// <summary>Carga del puente: uniforme sobre una losa o lineal sobre un frame, en un patron
    /// de cargas (CM por defecto). Desde/Hasta son las fracciones del tramo cargado.</summary>
    public sealed class CargaPuente
    {
        public long Id;
        public double Valor;
        public double Desde;
        public bool EsLineal;
        public string Patron = "CM";
        public double Hasta = 1;
        public string Origen = string.Empty;
    }
}

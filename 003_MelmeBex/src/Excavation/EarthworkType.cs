namespace Excavation
{
    /// <summary>Kind of earthwork volume a take-off line or a direct shape stands for.</summary>
    public enum EarthworkType
    {
        Corte,
        Relleno,
        Zanjas,
        RellenoZanjas,
        BaseGranular,
        Eliminacion,
        Prestamo
    }
}

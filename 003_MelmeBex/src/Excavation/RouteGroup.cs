namespace Excavation
{
    /// <summary>
    /// Group a footprint candidate belongs to; candidates are listed in this order.
    /// </summary>
    public enum RouteGroup
    {
        Estructura,
        Zapatas,
        Columnas,
        Vigas,
        Muros,
        Losas,
        Entrepisos,
        Vias,
        Otros
    }
}

/*
 * Which magnitude of MagnitudesElemento a budget item's unit measures: m3 is Volumen, m2 Area,
 * m/ml Longitud, kg/t Peso, und/u/pza Conteo. An empty or unknown unit names no magnitude.
 */
namespace RalnoVan.Models
{
    public static class UnidadMagnitud
    {
        public static string Texto(string unidad)
        {
            string u = (unidad ?? string.Empty).Trim().ToLowerInvariant().Replace("²", "2").Replace("³", "3");
            switch (u)
            {
                case "m3": return nameof(MagnitudesElemento.Volumen);
                case "m2": return nameof(MagnitudesElemento.Area);
                case "m":
                case "ml": return nameof(MagnitudesElemento.Longitud);
                case "kg":
                case "t": return nameof(MagnitudesElemento.Peso);
                case "und":
                case "u":
                case "pza": return nameof(MagnitudesElemento.Conteo);
                default: return string.Empty;
            }
        }
    }
}

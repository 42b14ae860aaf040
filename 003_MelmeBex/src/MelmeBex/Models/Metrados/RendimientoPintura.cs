/*
 * Holds one yield figure per paint type. Keys are Spanish type names with accents, so a lookup
 * must use exactly that spelling.
 */
using System.Collections.Generic;

namespace MelmeBex.Models.Metrados
{
    /// <summary>
    /// Rendimientos de pintura por tipo.
    /// </summary>
    public static class RendimientoPintura
    {
        public static readonly Dictionary<string, double> PorTipo = new Dictionary<string, double>
        {
            ["Látex"]            = 40.0,
            ["Esmalte"]          = 35.0,
            ["Epóxica"]          = 30.0,
            ["Anticorrosiva"]    = 35.0,
            ["Barniz"]           = 45.0,
            ["Laca"]             = 40.0
        };
    }
}

/*
 * Which categories are MEP (installations: plumbing, electrical, HVAC, communications, fire
 * protection) for the item resolver, and the normative catalogue rows an MEP category maps to.
 * The repository ships neither the catalogue file nor a category-to-numeral table, so no MEP
 * category has a normative row or a documented reason here: PartidaResolver then falls back to
 * its fixed table (and to SinSistema for pipes).
 */
using System.Collections.Generic;

namespace MelmeBex.Models.Cuantificacion
{
    public static class MapeoNormativoMep
    {
        private static readonly HashSet<int> CategoriasMep = new HashSet<int>
        {
            -2008044, -2008050, -2008049, -2008055, -2008122, -2001160, -2008234,   // sanitarias
            -2001040, -2008132, -2008128, -2008130, -2008126, -2008039,             // eléctricas
            -2001120, -2008087, -2001060,
            -2008000, -2008020, -2008010, -2008016, -2008123, -2008013, -2001140,   // mecánicas
            -2008232,
            -2008083, -2008081, -2008075, -2008079, -2008077,                       // comunicaciones
            -2008099, -2008085,                                                     // contra incendio
        };

        private static readonly Dictionary<int, string> Motivos = new Dictionary<int, string>();
        private static readonly Dictionary<(int, SistemaMep), List<PartidaNormativa>> Filas = new Dictionary<(int, SistemaMep), List<PartidaNormativa>>();

        public static bool EsCategoriaMep(int builtInCategoryId) => CategoriasMep.Contains(builtInCategoryId);

        /// <summary>The documented reason an MEP category has no normative item; empty when none.</summary>
        public static string MotivoSinDestino(int builtInCategoryId)
            => Motivos.TryGetValue(builtInCategoryId, out var m) ? m : string.Empty;

        /// <summary>The catalogue rows a category maps to for a system; empty without a mapping.</summary>
        public static IReadOnlyList<PartidaNormativa> Resolver(int builtInCategoryId, SistemaMep sistema)
            => Filas.TryGetValue((builtInCategoryId, sistema), out var l) ? l : new List<PartidaNormativa>();
    }
}

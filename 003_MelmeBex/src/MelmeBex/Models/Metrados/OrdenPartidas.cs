/*
 * Sorts takeoff elements into report order. Text keys use ComparadorNatural, and levels follow a
 * caller-supplied list of level names.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MelmeBex.Models.Metrados
{
    public static class OrdenPartidas
    {
        /// <summary>
        /// Ordena los elementos por partida S10 (los que no tienen partida van al final), por tipo,
        /// por nivel, por nombre y por identificador de elemento.
        /// </summary>
        /// <remarks>
        /// Los niveles siguen el orden de <paramref name="niveles"/>; los que no están en esa lista
        /// van detrás y se ordenan por su nombre.
        /// </remarks>
        public static List<T> Ordenar<T>(IEnumerable<T> items, Func<T, string> tipo, IReadOnlyList<string> niveles)
            where T : ElementoBase
        {
            // A level name that appears twice keeps only the position of its first occurrence.
            var indice = new Dictionary<string, int>(StringComparer.Ordinal);
            if (niveles != null)
                for (int i = 0; i < niveles.Count; i++)
                    if (!indice.ContainsKey(niveles[i])) indice[niveles[i]] = i;

            // Null or unlisted levels get int.MaxValue, which places them after every listed
            // level. Among themselves they are then ordered by the next key, the level name.
            int Nivel(string n) => n != null && indice.TryGetValue(n, out var i) ? i : int.MaxValue;

            // Null items give an empty list. The first key sends blank partidas to the end, since
            // the natural comparer alone would put a null partida first.
            return (items ?? Enumerable.Empty<T>())
                .OrderBy(e => string.IsNullOrWhiteSpace(e.PartidaS10) ? 1 : 0)
                .ThenBy(e => e.PartidaS10, ComparadorNatural.Instancia)
                .ThenBy(tipo, ComparadorNatural.Instancia)
                .ThenBy(e => Nivel(e.Nivel))
                .ThenBy(e => e.Nivel, ComparadorNatural.Instancia)
                .ThenBy(e => e.Nombre, ComparadorNatural.Instancia)
                .ThenBy(e => e.ElementId)
                .ToList();
        }
    }
}

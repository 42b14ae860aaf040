/*
 * Describes a toolbar panel by its title and columns of item specs, and drops empty columns at
 * construction so every stored column has at least one item.
 */
using System.Collections.Generic;
using System.Linq;

namespace App.BrickEdges
{
    internal sealed class RibbonPanelSpec
    {
        public RibbonPanelSpec(string a, params RibbonItemSpec[][] columnas)
        {
            Titulo = a;
            Columnas = columnas.Where(c => c.Length != 0).ToList();
        }
        public string Titulo { get; }
        public IReadOnlyList<RibbonItemSpec[]> Columnas { get; }
    }
}

/*
 * What the user has picked for the shed being configured: its supports and, optionally, the terrain
 * probe with its point count. One session serves every typology of the window, so a pick made under
 * one typology stays for the others.
 */
using System.Collections.Generic;

namespace RalnoVan.Helpers.Naves
{
    public sealed class NaveTaskSession
    {
        public List<BuildComponentAdapter> Soportes { get; } = new List<BuildComponentAdapter>();
        public TopographySonda? Topografia { get; set; }
        public int TopografiaPuntos { get; set; }

        /// <summary>A shed needs at least two supports.</summary>
        public bool TieneSeleccion => Soportes.Count >= 2;
    }
}

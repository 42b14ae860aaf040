/*
 * Describes one structure to be trenched: a name, an origin id, its footprint outlines and the
 * floor level of its excavation. The earthwork calculator skips sites with no outlines, offsets
 * each outline by the clearance and derives the trench floor from CotaFondo.
 */
using System.Collections.Generic;

namespace Addin.BrickPlacement
{
    // Huella de una estructura y cota de fondo de su excavación.
    public sealed class StructureSite
    {
        private string nombre = string.Empty;
        private long origen;
        private readonly List<Polygon2D> huella = new List<Polygon2D>();
        private double cotaFondo;

        public string Nombre
        {
            get
            {
                return this.nombre;
            }

            set
            {
                this.nombre = value;
            }
        }

        public long Origen
        {
            get
            {
                return this.origen;
            }

            set
            {
                this.origen = value;
            }
        }

        /// <summary>
        /// The list is created once and has no setter; callers fill it in place.
        /// </summary>
        public List<Polygon2D> Huella
        {
            get
            {
                return this.huella;
            }
        }

        public double CotaFondo
        {
            get
            {
                return this.cotaFondo;
            }

            set
            {
                this.cotaFondo = value;
            }
        }
    }
}

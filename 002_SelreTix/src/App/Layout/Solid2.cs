/*
 * Describes one named outline as an outer ring of points, Exterior, plus any number of inner
 * rings, Huecos, tagged with a SolidClass that defaults to Mueble. Both lists start empty and are
 * exposed directly, so callers edit them in place or replace them.
 */
using System.Diagnostics;
using System.Collections.Generic;
using App.Text;
using Electrical.Catalog;
namespace App.Layout
{
    public sealed class Solid2
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string nombre = StringTable.GetString56();

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private SolidClass clase = SolidClass.Mueble;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private List<Point2D> exterior = new List<Point2D>();

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private List<List<Point2D>> huecos = new List<List<Point2D>>();

        public string Nombre
        {
            get
            {
                return nombre;
            }
            set
            {
                nombre = value;
            }
        }

        public SolidClass Clase
        {
            get
            {
                return clase;
            }
            set
            {
                clase = value;
            }
        }

        public List<Point2D> Exterior
        {
            get
            {
                return exterior;
            }
            set
            {
                exterior = value;
            }
        }

        public List<List<Point2D>> Huecos
        {
            get
            {
                return huecos;
            }
            set
            {
                huecos = value;
            }
        }

        /// <summary>
        /// True once Exterior has at least three points, the fewest that enclose an area. The inner
        /// rings are not checked. The getter reads Exterior.Count, so Exterior must not be set to
        /// null.
        /// </summary>
        public bool Dibujable
        {
            get
            {
                return Exterior.Count >= 3;
            }
        }

        public Solid2()
        {
        }
    }
}

/*
 * Suggests the CAD layer a window starts on: the key words each kind of element is usually drawn
 * on, and the first layer whose name holds one of them.
 */
using System;
using System.Collections.Generic;

namespace RalnoVan.Helpers
{
    public static class LayerNames
    {
        public static readonly string[] Losas = { "LOSA", "SLAB", "FORJADO", "PISO", "FLOOR" };
        public static readonly string[] Plateas = { "PLATEA", "RAFT", "LOSA CIM", "LOSA_CIM", "CIMENT", "FOUNDATION" };
        public static readonly string[] Pilotes = { "PILOT", "PILE", "CAISSON" };
        public static readonly string[] Columnas = { "COLUMNA", "COLUMN", "PILAR" };
        public static readonly string[] Zapatas = { "ZAPATA", "FOOTING", "CIMENT", "FOUNDATION" };
        public static readonly string[] Vigas = { "VIGA", "BEAM" };
        public static readonly string[] Muros = { "MURO", "WALL", "TABIQUE" };
        public static readonly string[] Ejes = { "EJE", "GRID", "AXIS" };
        public static readonly string[] Niveles = { "NIVEL", "LEVEL", "NPT" };
        public static readonly string[] Luminarias = { "LUMIN", "LIGHT", "ILUMIN" };
        public static readonly string[] Tuberias = { "TUB", "PIPE", "DUCT", "DUCTO" };

        /// <summary>
        /// Index of the first layer whose name holds a key word (case ignored); earlier key words
        /// win over later ones. -1 when no layer matches.
        /// </summary>
        public static int FindIndex(IList<string> layers, params string[] claves)
        {
            foreach (var clave in claves)
                for (int i = 0; i < layers.Count; i++)
                    if (layers[i] != null && layers[i].IndexOf(clave, StringComparison.OrdinalIgnoreCase) >= 0)
                        return i;
            return -1;
        }
    }
}

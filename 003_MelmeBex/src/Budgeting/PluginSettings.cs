/*
 * Holds the user's terrain choices as a plain object for JSON round trips. Each private field
 * carries a starting value and is reached only through its public property, so the serializer uses
 * the property names as keys. A key missing from a stored file leaves that field's starting value
 * in place, because Newtonsoft builds the object with its default constructor first and then
 * assigns only the keys it finds.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using App.Resources;

namespace Budgeting
{
    /// <summary>Configuración persistida.</summary>
    public class PluginSettings
    {
        [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
        private bool mmp;

        [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
        private List<double[]> mmd = new List<double[]>();

        [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
        private int mme = 30;

        [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
        private string mmf = StringTable.GetString2407();

        [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
        private string mmg = StringTable.GetString2408();

        [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
        private double mmh = 13d;

        /// <summary>
        /// LastZoom, LastCenterLat and LastCenterLng keep these fixed starting numbers until a
        /// loaded file or a caller replaces them. Nothing in this class limits their ranges.
        /// </summary>
        [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
        private double mmi = -8.118;

        [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
        private double mmj = -79.033;

        [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
        private bool mmk = true;

        [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
        private bool mml = true;

        [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
        private string mmm = StringTable.GetString2409();

        [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
        private bool mmn = true;

        [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
        private double mmo = 2d;

        /// <summary>
        /// The setter keeps the given list by reference and accepts null, so assigning null here
        /// makes Zona return null from then on.
        /// </summary>
        public List<double[]> Zona { get => mmd; set => mmd = value; }

        public int Resolution { get => mme; set => mme = value; }

        public string DataSource { get => mmf; set => mmf = value; }

        public string Capa { get => mmg; set => mmg = value; }

        public double LastZoom { get => mmh; set => mmh = value; }

        public double LastCenterLat { get => mmi; set => mmi = value; }

        public double LastCenterLng { get => mmj; set => mmj = value; }

        public bool SuavizarCurvas { get => mmk; set => mmk = value; }

        public bool CoordenadasReales { get => mml; set => mml = value; }

        public string FormatoPuntos { get => mmm; set => mmm = value; }

        public bool DensificarPuntos { get => mmn; set => mmn = value; }

        /// <summary>
        /// DensidadPuntos and DensificarPuntos are stored independently; nothing here links the
        /// density value to whether densifying is switched on.
        /// </summary>
        public double DensidadPuntos { get => mmo; set => mmo = value; }

        public bool SeguirArchivo { get => mmp; set => mmp = value; }
    }
}

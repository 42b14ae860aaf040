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
        private bool _seguirArchivo;

        [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
        private List<double[]> _zona = new List<double[]>();

        [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
        private int _resolution = 30;

        [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
        private string _dataSource = StringTable.GetString2407();

        [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
        private string _capa = StringTable.GetString2408();

        [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
        private double _lastZoom = 13d;

        /// <summary>
        /// LastZoom, LastCenterLat and LastCenterLng keep these fixed starting numbers until a
        /// loaded file or a caller replaces them. Nothing in this class limits their ranges.
        /// </summary>
        [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
        private double _lastCenterLat = -8.118;

        [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
        private double _lastCenterLng = -79.033;

        [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
        private bool _suavizarCurvas = true;

        [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
        private bool _coordenadasReales = true;

        [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
        private string _formatoPuntos = StringTable.GetString2409();

        [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
        private bool _densificarPuntos = true;

        [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
        private double _densidadPuntos = 2d;

        /// <summary>
        /// The setter keeps the given list by reference and accepts null, so assigning null here
        /// makes Zona return null from then on.
        /// </summary>
        public List<double[]> Zona { get => _zona; set => _zona = value; }

        public int Resolution { get => _resolution; set => _resolution = value; }

        public string DataSource { get => _dataSource; set => _dataSource = value; }

        public string Capa { get => _capa; set => _capa = value; }

        public double LastZoom { get => _lastZoom; set => _lastZoom = value; }

        public double LastCenterLat { get => _lastCenterLat; set => _lastCenterLat = value; }

        public double LastCenterLng { get => _lastCenterLng; set => _lastCenterLng = value; }

        public bool SuavizarCurvas { get => _suavizarCurvas; set => _suavizarCurvas = value; }

        public bool CoordenadasReales { get => _coordenadasReales; set => _coordenadasReales = value; }

        public string FormatoPuntos { get => _formatoPuntos; set => _formatoPuntos = value; }

        public bool DensificarPuntos { get => _densificarPuntos; set => _densificarPuntos = value; }

        /// <summary>
        /// DensidadPuntos and DensificarPuntos are stored independently; nothing here links the
        /// density value to whether densifying is switched on.
        /// </summary>
        public double DensidadPuntos { get => _densidadPuntos; set => _densidadPuntos = value; }

        public bool SeguirArchivo { get => _seguirArchivo; set => _seguirArchivo = value; }
    }
}

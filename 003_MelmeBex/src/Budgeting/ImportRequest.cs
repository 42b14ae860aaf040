/*
 * Carries data between the user interface and the Revit API thread. ImportRequest bundles a
 * surface, its source, a coordinate flag and a text value, all fixed at construction, plus
 * optional georeferencing values filled in afterwards. ImportResult collects what a placement
 * reports: an element id, counts, origin coordinates, a zone text and warnings. Neither class
 * validates anything, so keeping the fields consistent is left to the code that fills and reads
 * them.
 */
using Autodesk.Revit.UI;
using App.Resources;
using Finishes;
using Addin.BrickPlacement;

namespace Budgeting
{
    /// <summary>Trabajo de Colocar a procesar en el hilo del API de Revit.</summary>
    public sealed class ImportRequest
    {
        [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
        private readonly InterpolatedSurface _terreno;

        [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
        private readonly SurfaceSource _origen;

        [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
        private readonly bool _coordenadasReales;

        [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
        private readonly string _fuente;

        /// <summary>
        /// Huso, Lat, Lng and OrigenLocal start as null and stay null until a caller assigns them,
        /// so readers must treat null as "not supplied".
        /// </summary>
        [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
        private UtmZone? _huso;

        [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
        private double? _lat;

        [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
        private double? _lng;

        [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
        private string _archivo = StringTable.DecodedString195();

        /// <summary>
        /// Reemplazar starts at -1 and keeps that value unless a caller assigns another. Nothing
        /// here checks the number against any element.
        /// </summary>
        [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
        private long _reemplazar = -1;

        [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
        private Vertex3D? _origenLocal;

        public ImportRequest(InterpolatedSurface terreno, SurfaceSource origen, bool coordenadasReales, string fuente)
        {
            // The four constructor inputs go into readonly fields exposed only through getters, so
            // they cannot change once the request exists. Null arguments are stored as given.
            _terreno = terreno;
            _origen = origen;
            _coordenadasReales = coordenadasReales;
            _fuente = fuente;
        }

        public InterpolatedSurface Terreno { get => _terreno; }

        public SurfaceSource Origen { get => _origen; }

        /// <summary>
        /// This copy of the coordinate flag is fixed for the life of the request, unlike the
        /// settable CoordenadasReales in PluginSettings.
        /// </summary>
        public bool CoordenadasReales { get => _coordenadasReales; }

        public string Fuente { get => _fuente; }

        public UtmZone? Huso { get => _huso; set => _huso = value; }

        public double? Lat { get => _lat; set => _lat = value; }

        public double? Lng { get => _lng; set => _lng = value; }

        public string Archivo { get => _archivo; set => _archivo = value; }

        public long Reemplazar { get => _reemplazar; set => _reemplazar = value; }

        public Vertex3D? OrigenLocal { get => _origenLocal; set => _origenLocal = value; }
    }

    /// <summary>Resultado de una operación del API de Revit.</summary>
    public sealed class ImportResult
    {
        [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
        private long _elementId;

        [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
        private int _puntos;

        [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
        private int _reemplazados;

        [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
        private bool _georreferenciado;

        [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
        private bool _compartidas;

        [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
        private double _esteOrigen;

        [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
        private double _norteOrigen;

        [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
        private double _cotaOrigen;

        /// <summary>
        /// Huso here is a string, while the request's Huso is a nullable UtmZone. Turning one into
        /// the other is left to whoever builds the result.
        /// </summary>
        [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
        private string _huso = StringTable.DecodedString195();

        /// <summary>
        /// The warning list is created with the object and its property has no setter. Avisos is
        /// therefore never null, and callers add to this one instance.
        /// </summary>
        [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
        private readonly global::System.Collections.Generic.List<string> _avisos = new global::System.Collections.Generic.List<string>();

        [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
        private Vertex3D? _origenLocal;

        /// <summary>
        /// Every other result member has a public setter and starts at its type's zero value, so a
        /// result nobody filled reads as zeros, false or null rather than failing.
        /// </summary>
        public long ElementId { get => _elementId; set => _elementId = value; }

        public int Puntos { get => _puntos; set => _puntos = value; }

        public int Reemplazados { get => _reemplazados; set => _reemplazados = value; }

        public bool Georreferenciado { get => _georreferenciado; set => _georreferenciado = value; }

        public bool Compartidas { get => _compartidas; set => _compartidas = value; }

        public double EsteOrigen { get => _esteOrigen; set => _esteOrigen = value; }

        public double NorteOrigen { get => _norteOrigen; set => _norteOrigen = value; }

        public double CotaOrigen { get => _cotaOrigen; set => _cotaOrigen = value; }

        public string Huso { get => _huso; set => _huso = value; }

        /// <summary>
        /// OrigenLocal stays null unless the producer copies a vertex in, for example from the
        /// request's OrigenLocal.
        /// </summary>
        public Vertex3D? OrigenLocal { get => _origenLocal; set => _origenLocal = value; }

        public global::System.Collections.Generic.List<string> Avisos { get => _avisos; }
    }
}

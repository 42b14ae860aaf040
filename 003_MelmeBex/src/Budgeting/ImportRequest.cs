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
        private readonly InterpolatedSurface mmr;

        [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
        private readonly SurfaceSource mms;

        [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
        private readonly bool mmt;

        [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
        private readonly string mmu;

        /// <summary>
        /// Huso, Lat, Lng and OrigenLocal start as null and stay null until a caller assigns them,
        /// so readers must treat null as "not supplied".
        /// </summary>
        [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
        private UtmZone? mmv;

        [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
        private double? mmw;

        [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
        private double? mmx;

        [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
        private string mmy = StringTable.DecodedString195();

        /// <summary>
        /// Reemplazar starts at -1 and keeps that value unless a caller assigns another. Nothing
        /// here checks the number against any element.
        /// </summary>
        [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
        private long mmz = -1;

        [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
        private Vertex3D? mna;

        public ImportRequest(InterpolatedSurface terreno, SurfaceSource origen, bool coordenadasReales, string fuente)
        {
            // The four constructor inputs go into readonly fields exposed only through getters, so
            // they cannot change once the request exists. Null arguments are stored as given.
            mmr = terreno;
            mms = origen;
            mmt = coordenadasReales;
            mmu = fuente;
        }

        public InterpolatedSurface Terreno { get => mmr; }

        public SurfaceSource Origen { get => mms; }

        /// <summary>
        /// This copy of the coordinate flag is fixed for the life of the request, unlike the
        /// settable CoordenadasReales in PluginSettings.
        /// </summary>
        public bool CoordenadasReales { get => mmt; }

        public string Fuente { get => mmu; }

        public UtmZone? Huso { get => mmv; set => mmv = value; }

        public double? Lat { get => mmw; set => mmw = value; }

        public double? Lng { get => mmx; set => mmx = value; }

        public string Archivo { get => mmy; set => mmy = value; }

        public long Reemplazar { get => mmz; set => mmz = value; }

        public Vertex3D? OrigenLocal { get => mna; set => mna = value; }
    }

    /// <summary>Resultado de una operación del API de Revit.</summary>
    public sealed class ImportResult
    {
        [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
        private long mnb;

        [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
        private int mnc;

        [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
        private int mnd;

        [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
        private bool mne;

        [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
        private bool mnf;

        [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
        private double mng;

        [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
        private double mnh;

        [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
        private double mni;

        /// <summary>
        /// Huso here is a string, while the request's Huso is a nullable UtmZone. Turning one into
        /// the other is left to whoever builds the result.
        /// </summary>
        [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
        private string mnj = StringTable.DecodedString195();

        /// <summary>
        /// The warning list is created with the object and its property has no setter. Avisos is
        /// therefore never null, and callers add to this one instance.
        /// </summary>
        [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
        private readonly global::System.Collections.Generic.List<string> mnl = new global::System.Collections.Generic.List<string>();

        [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
        private Vertex3D? mnk;

        /// <summary>
        /// Every other result member has a public setter and starts at its type's zero value, so a
        /// result nobody filled reads as zeros, false or null rather than failing.
        /// </summary>
        public long ElementId { get => mnb; set => mnb = value; }

        public int Puntos { get => mnc; set => mnc = value; }

        public int Reemplazados { get => mnd; set => mnd = value; }

        public bool Georreferenciado { get => mne; set => mne = value; }

        public bool Compartidas { get => mnf; set => mnf = value; }

        public double EsteOrigen { get => mng; set => mng = value; }

        public double NorteOrigen { get => mnh; set => mnh = value; }

        public double CotaOrigen { get => mni; set => mni = value; }

        public string Huso { get => mnj; set => mnj = value; }

        /// <summary>
        /// OrigenLocal stays null unless the producer copies a vertex in, for example from the
        /// request's OrigenLocal.
        /// </summary>
        public Vertex3D? OrigenLocal { get => mnk; set => mnk = value; }

        public global::System.Collections.Generic.List<string> Avisos { get => mnl; }
    }
}

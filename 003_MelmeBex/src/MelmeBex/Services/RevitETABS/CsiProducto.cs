/*
 * Describes each supported analysis program as one immutable instance that holds what differs
 * between them: the COM ProgIDs and helper ProgIDs used to reach its API, the process name used to
 * find a running copy, whether it works by storey, its schema identity and its data folder. The
 * constructor is private, so ETABS and SAP2000 are the only instances. Callers pick one of them
 * and read its settings instead of branching on the program.
 */
#nullable enable

using System;
using MelmeBex.Models.RevitETABS;
using Evvilin.Bridge;

namespace MelmeBex.Services.RevitETABS
{
    /// <summary>
    /// Cada programa CSI que el complemento sabe tratar por separado ("producto") y la parte que
    /// cambia entre ellos: el ProgID con el que se le llama, cómo se arranca su ventana y dónde
    /// se guarda su esquema.
    /// </summary>
    public sealed class CsiProducto
    {
        public string Nombre { get; }
        /// <summary>
        /// Also decides which executable search BuscarEjecutable runs: SAP2000 selects the SAP2000
        /// search, and every other value selects the ETABS one.
        /// </summary>
        public BridgeApp App { get; }

        /// <summary>Nombre del proceso, sin la extensión .exe (para buscarlo por si ya está abierto).</summary>
        public string Proceso { get; }

        /// <summary>ProgIDs con los que se le llama a su API. El primero es el que registran sus instaladores.</summary>
        public string[] ProgIds { get; }

        /// <summary>Helpers CSI con los que se llama a su API: el común y el propio del programa.</summary>
        public string[] HelperProgIds { get; }

        /// <summary>ETABS ordena por planta y SAP2000 por grupo.</summary>
        public bool TienePisos { get; }

        /// <summary>Identificador fijo del esquema que se guarda en el fichero.</summary>
        public Guid EsquemaGuid { get; }

        public string EsquemaNombre { get; }

        /// <summary>Carpeta propia bajo AppData\Roaming\EVVILIN.</summary>
        private string Carpeta { get; }

        /// <summary>
        /// Recomputed on every read from the current user's roaming application data folder, for
        /// example ...\Roaming\EVVILIN\RevitETABS for ETABS. Nothing here creates the folder.
        /// </summary>
        public string CarpetaDatos => System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "EVVILIN",
            Carpeta);

        /// <summary>
        /// The settings file sits inside the product's own folder, so each product keeps a separate
        /// config.json.
        /// </summary>
        public string RutaConfiguracion => System.IO.Path.Combine(CarpetaDatos, "config.json");

        private CsiProducto(
            string nombre,
            BridgeApp app,
            string proceso,
            string[] progIds,
            string[] helpers,
            bool tienePisos,
            Guid esquema,
            string nombreEsquema,
            string carpeta)
        {
            // The arrays are kept as given, without a copy, so changing an element through ProgIds
            // or HelperProgIds changes the shared static instance.
            Nombre = nombre;
            App = app;
            Proceso = proceso;
            ProgIds = progIds;
            HelperProgIds = helpers;
            TienePisos = tienePisos;
            EsquemaGuid = esquema;
            EsquemaNombre = nombreEsquema;
            Carpeta = carpeta;
        }

        /// <summary>Ruta del ejecutable del programa instalado.</summary>
        public string? BuscarEjecutable()
            => App == BridgeApp.SAP2000 ? ExecutablePaths.BuscarSap2000() : ExecutablePaths.BuscarEtabs();

        /// <summary>
        /// The schema GUID comes from the ETABS model Config, and SAP2000 takes its GUID from the
        /// RevitSAP2000 Config, so each product's mapping is stored under its own schema.
        /// </summary>
        public static readonly CsiProducto ETABS = new CsiProducto(
            nombre: "ETABS",
            app: BridgeApp.ETABS,
            proceso: "ETABS",
            progIds: new[] { "CSI.ETABS.API.ETABSObject" },
            helpers: new[] { "CSiAPIv1.Helper", "ETABSv1.Helper" },
            tienePisos: true,
            esquema: Config.SchemaGuid,
            nombreEsquema: "RevitETABSMapping",
            carpeta: "RevitETABS");

        /// <summary>
        /// Shares the common CSiAPIv1.Helper with ETABS but lists its own program helper second,
        /// and keeps its files in a separate folder.
        /// </summary>
        public static readonly CsiProducto SAP2000 = new CsiProducto(
            nombre: "SAP2000",
            app: BridgeApp.SAP2000,
            proceso: "SAP2000",
            progIds: new[] { "CSI.SAP2000.API.SapObject" },
            helpers: new[] { "CSiAPIv1.Helper", "SAP2000v1.Helper" },
            tienePisos: false,
            esquema: Models.RevitSAP2000.Config.SchemaGuid,
            nombreEsquema: "RevitSAP2000Mapping",
            carpeta: "RevitSAP2000");
    }
}

/*
 * Holds the user's editable list of filler pieces and keeps it on disk as indented JSON. Cargar
 * starts from the built-in list from DeFabrica and reads the saved file if one exists. It then
 * either returns the saved catalogue, merges it with the built-ins through Actualizar and writes
 * the merge back with Exportar, or falls back to the built-ins. Version numbers decide between
 * returning and merging. Por and MejorPara then look up a piece by key or by slab thickness.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Diagnostics2;

namespace MelmeBex.Models.Ladrillo
{
    /// <summary>
    /// Only the public instance properties Version and Tipos are serialised, because the appearance
    /// arrays and the path are static.
    /// </summary>
    public sealed class CatalogoLadrillo
    {
        /// <summary>
        /// A file written without a Version field deserialises with this initializer's value of 1.
        /// It therefore counts as older than the built-in catalogue's 2 and is merged on load.
        /// </summary>
        public int Version { get; set; } = 1;
        public List<TipoLadrillo> Tipos { get; set; } = new List<TipoLadrillo>();

        /// <summary>
        /// These are appearance name lists, assigned by reference to the built-in pieces below, so
        /// several pieces share one array instance.
        /// </summary>
        static readonly string[] Arcilla = { "Prism-886", "Prism-888", "Masonry-012" };
        static readonly string[] ArcillaClara = { "Prism-886", "Prism-885", "Prism-888" };
        static readonly string[] Concreto = { "Prism-1127", "Prism-847", "Prism-894" };
        static readonly string[] Poliestireno = { "Prism-318", "Prism-127", "Prism-126" };
        static readonly string[] Polipropileno = { "Prism-115", "Prism-116", "Prism-113" };

        /// <summary>
        /// The key match ignores case and returns the first match, or null when no piece has that
        /// key.
        /// </summary>
        public TipoLadrillo Por(string clave)
            => Tipos.FirstOrDefault(t => string.Equals(t.Clave, clave, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// El tipo cuyo espesor de losa resultante más se acerca al pedido; a igualdad, el primero.
        /// </summary>
        public TipoLadrillo MejorPara(double espesorLosaM)
        {
            // An empty catalogue yields null.
            if (Tipos.Count == 0) return null;
            // Each piece is scored by the gap between the slab it would really give (height from
            // AlturaParaLosa plus topping) and the request; ties keep list order. With the
            // built-ins and 0.22 m, BOVEDILLA_CER_ES and HOURDIS_FR both reach 0.16 + 0.05 = 0.21,
            // missing by 0.01. The earlier BOVEDILLA_CER_ES wins, while LT_ARCILLA reaches only
            // 0.20.
            return Tipos
                .OrderBy(t => Math.Abs(t.EspesorLosaPara(t.AlturaParaLosa(espesorLosaM)) - espesorLosaM))
                .ThenBy(t => Tipos.IndexOf(t))
                .First();
        }

        /// <summary>
        /// The path is rebuilt on each access from the user's roaming application-data folder plus
        /// fixed subfolders. Cargar and Exportar both use this single file.
        /// </summary>
        static string RutaJson => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "EVVILIN", "Ladrillo", "catalogo.json");

        public static CatalogoLadrillo Cargar()
        {
            // The built-ins are created first so their Version can be compared and so there is a
            // catalogue to return on any failure.
            var fabrica = DeFabrica();
            try
            {
                if (File.Exists(RutaJson))
                {
                    string json = File.ReadAllText(RutaJson);
                    var guardado = JsonSerializer.Deserialize<CatalogoLadrillo>(json);
                    // A file that deserialises to null or to an empty type list counts as no
                    // catalogue, and the built-ins are returned.
                    if (guardado?.Tipos != null && guardado.Tipos.Count > 0)
                    {
                        // A saved catalogue at or above the built-in version is returned
                        // untouched, including any user edits to built-in keys.
                        if (guardado.Version >= fabrica.Version) return guardado;
                        var actualizado = Actualizar(guardado, fabrica);
                        // The merged catalogue is written back at once, so the next load returns
                        // it directly; a failed write only yields null, which is ignored here.
                        actualizado.Exportar();
                        return actualizado;
                    }
                }
            }
            catch (Exception ex)
            {
                // Read failures and invalid JSON land here; the exception goes to
                // ErrorLogger.LogException and loading continues with the built-ins.
                ErrorLogger.LogException("Ladrillo", "CatalogoLadrillo.Cargar", ex);
            }
            // The built-ins are written only when no file exists. An unreadable or empty saved
            // file therefore stays on disk unchanged, and the built-ins are returned on every
            // load.
            if (!File.Exists(RutaJson)) fabrica.Exportar();
            return fabrica;
        }

        /// <summary>
        /// Los tipos de fábrica más los guardados cuya clave no está entre ellos.
        /// </summary>
        public static CatalogoLadrillo Actualizar(CatalogoLadrillo guardado, CatalogoLadrillo fabrica)
        {
            // The built-in keys, compared ignoring case, decide which saved entries survive.
            var claves = new HashSet<string>(fabrica.Tipos.Select(t => t.Clave), StringComparer.OrdinalIgnoreCase);
            var tipos = new List<TipoLadrillo>(fabrica.Tipos);
            // Built-in entries come first in their own order, followed by saved entries whose key
            // is not built in, in saved order. A saved lt_arcilla with edited heights is dropped
            // in favour of the built-in LT_ARCILLA, while a saved MIO is kept; duplicate keys
            // among the saved extras all stay.
            tipos.AddRange(guardado.Tipos.Where(t => !claves.Contains(t.Clave)));
            // The result carries the built-in version, which is what lets Cargar return it
            // directly on the next load.
            return new CatalogoLadrillo { Version = fabrica.Version, Tipos = tipos };
        }

        /// <summary>
        /// Guarda el catálogo en disco; devuelve la ruta, o null si falla.
        /// </summary>
        public string Exportar()
        {
            try
            {
                string dir = Path.GetDirectoryName(RutaJson);
                // Missing folders are created before the file is written.
                if (dir != null && !Directory.Exists(dir)) Directory.CreateDirectory(dir);
                File.WriteAllText(RutaJson, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
                return RutaJson;
            }
            catch
            {
                // Any exception, such as a denied folder or a locked file, ends in null instead of
                // propagating to the caller.
                return null;
            }
        }

        /// <summary>
        /// Builds new piece objects on every call, twelve in all, so changing one returned
        /// catalogue never affects another.
        /// </summary>
        public static CatalogoLadrillo DeFabrica()
        {
            var tipos = new List<TipoLadrillo>
            {
                new TipoLadrillo
                {
                    // Every built-in entry names its shape in Forma and sets only what it needs;
                    // the rest keep TipoLadrillo's defaults. For example, EPS_75 keeps the 0.012
                    // wall but has no cells, so it is not hollow.
                    Clave = "LT_ARCILLA", Nombre = "Ladrillo de techo (arcilla)", Material = "Arcilla", Forma = "Bloque",
                    LargoM = 0.3, AnchoM = 0.3, AlturasM = new List<double> { 0.12, 0.15, 0.2, 0.25 },
                    TortaM = 0.05, ViguetaM = 0.1, CeldasAncho = 4, CeldasAlto = 2, TabiqueM = 0.01, PielM = 0.012,
                    RanurasPorCelda = 5, RanurasLado = 5, RanuraAnchoM = 0.003, RanuraProfM = 0.002,
                    ColorR = 198, ColorG = 104, ColorB = 62, Apariencias = Arcilla, TexturaM = 4,
                    Region = "Perú / Latinoamérica", DensidadKgM3 = 850
                },
                new TipoLadrillo
                {
                    Clave = "BOVEDILLA", Nombre = "Bovedilla de concreto", Material = "Concreto", Forma = "Bovedilla",
                    LargoM = 0.2, AnchoM = 0.6, AlturasM = new List<double> { 0.12, 0.15, 0.2 },
                    TortaM = 0.05, ViguetaM = 0.12, CeldasAncho = 3, CeldasAlto = 1, TabiqueM = 0.02, PielM = 0.025,
                    AlaAnchoM = 0.035, AlaAltoM = 0.03, RadioAristaM = 0.004, RadioCeldaM = 0.01,
                    ColorR = 150, ColorG = 150, ColorB = 146, Apariencias = Concreto,
                    Region = "Latinoamérica", DensidadKgM3 = 1100
                },
                new TipoLadrillo
                {
                    Clave = "EPS_75", Nombre = "Casetón de poliestireno 75×75", Material = "Poliestireno", Forma = "Caseton",
                    LargoM = 0.75, AnchoM = 0.75, AlturasM = new List<double> { 0.15, 0.2, 0.25, 0.3 },
                    TortaM = 0.05, ViguetaM = 0.15, RadioAristaM = 0.006,
                    ColorR = 240, ColorG = 240, ColorB = 236, Apariencias = Poliestireno,
                    Region = "Internacional", DensidadKgM3 = 20
                },
                new TipoLadrillo
                {
                    Clave = "EPS_100", Nombre = "Casetón de poliestireno 100×100", Material = "Poliestireno", Forma = "Caseton",
                    LargoM = 1, AnchoM = 1, AlturasM = new List<double> { 0.2, 0.25, 0.3, 0.35 },
                    TortaM = 0.05, ViguetaM = 0.15, RadioAristaM = 0.006,
                    ColorR = 240, ColorG = 240, ColorB = 236, Apariencias = Poliestireno,
                    Region = "Internacional", DensidadKgM3 = 20
                },
                new TipoLadrillo
                {
                    Clave = "RECUPERABLE", Nombre = "Casetón recuperable (polipropileno)", Material = "Polipropileno", Forma = "Recuperable",
                    LargoM = 0.6, AnchoM = 0.6, AlturasM = new List<double> { 0.2, 0.25 },
                    TortaM = 0.05, ViguetaM = 0.12, TabiqueM = 0.004,
                    ColorR = 46, ColorG = 96, ColorB = 168, Apariencias = Polipropileno,
                    Region = "Internacional", DensidadKgM3 = 910
                },
                new TipoLadrillo
                {
                    Clave = "BOVEDILLA_CER_ES", Nombre = "Bovedilla cerámica 60×25", Material = "Arcilla", Forma = "Bovedilla", Region = "España",
                    LargoM = 0.25, AnchoM = 0.6, AlturasM = new List<double> { 0.16, 0.2, 0.25 },
                    TortaM = 0.05, ViguetaM = 0.1, CeldasAncho = 5, CeldasAlto = 2, TabiqueM = 0.008, PielM = 0.01,
                    AlaAnchoM = 0.03, AlaAltoM = 0.025, RanurasPorCelda = 3, RanuraAnchoM = 0.003, RanuraProfM = 0.002,
                    ColorR = 192, ColorG = 112, ColorB = 72, Apariencias = ArcillaClara, TexturaM = 4, DensidadKgM3 = 800
                },
                new TipoLadrillo
                {
                    Clave = "PIGNATTA_IT", Nombre = "Pignatta in laterizio 38×25", Material = "Arcilla", Forma = "Bovedilla", Region = "Italia",
                    LargoM = 0.25, AnchoM = 0.38, AlturasM = new List<double> { 0.16, 0.2, 0.24 },
                    TortaM = 0.04, ViguetaM = 0.12, CeldasAncho = 3, CeldasAlto = 2, TabiqueM = 0.008, PielM = 0.01,
                    AlaAnchoM = 0.03, AlaAltoM = 0.03, RanurasPorCelda = 3, RanuraAnchoM = 0.003, RanuraProfM = 0.002,
                    ColorR = 194, ColorG = 116, ColorB = 76, Apariencias = ArcillaClara, TexturaM = 4, DensidadKgM3 = 780
                },
                new TipoLadrillo
                {
                    Clave = "HOURDIS_FR", Nombre = "Hourdis béton 53×20", Material = "Concreto", Forma = "Bovedilla", Region = "Francia",
                    LargoM = 0.2, AnchoM = 0.53, AlturasM = new List<double> { 0.12, 0.16, 0.2 },
                    TortaM = 0.05, ViguetaM = 0.07, CeldasAncho = 2, CeldasAlto = 1, TabiqueM = 0.022, PielM = 0.025,
                    AlaAnchoM = 0.03, AlaAltoM = 0.025, RadioAristaM = 0.004, RadioCeldaM = 0.012,
                    ColorR = 152, ColorG = 152, ColorB = 148, Apariencias = Concreto, DensidadKgM3 = 1150
                },
                new TipoLadrillo
                {
                    Clave = "LAJOTA_BR", Nombre = "Lajota cerâmica 30×20", Material = "Arcilla", Forma = "Bovedilla", Region = "Brasil",
                    LargoM = 0.2, AnchoM = 0.3, AlturasM = new List<double> { 0.07, 0.08, 0.11, 0.12 },
                    TortaM = 0.04, ViguetaM = 0.12, CeldasAncho = 4, CeldasAlto = 1, TabiqueM = 0.007, PielM = 0.008,
                    AlaAnchoM = 0.025, AlaAltoM = 0.018, RadioCeldaM = 0.003,
                    RanurasPorCelda = 2, RanuraAnchoM = 0.003, RanuraProfM = 0.0015,
                    ColorR = 188, ColorG = 102, ColorB = 66, Apariencias = Arcilla, TexturaM = 4, DensidadKgM3 = 820
                },
                new TipoLadrillo
                {
                    Clave = "BOV_EPS_MX", Nombre = "Bovedilla de poliestireno 122×61", Material = "Poliestireno", Forma = "Bovedilla", Region = "México",
                    LargoM = 1.22, AnchoM = 0.61, AlturasM = new List<double> { 0.1, 0.15, 0.2, 0.25 },
                    TortaM = 0.05, ViguetaM = 0.09, AlaAnchoM = 0.035, AlaAltoM = 0.03, RadioAristaM = 0.006,
                    ColorR = 240, ColorG = 240, ColorB = 236, Apariencias = Poliestireno, DensidadKgM3 = 15
                },
                new TipoLadrillo
                {
                    Clave = "BOV_CONC_MX", Nombre = "Bovedilla de concreto 56×20", Material = "Concreto", Forma = "Bovedilla", Region = "México",
                    LargoM = 0.2, AnchoM = 0.56, AlturasM = new List<double> { 0.12, 0.15, 0.2 },
                    TortaM = 0.05, ViguetaM = 0.14, CeldasAncho = 3, CeldasAlto = 1, TabiqueM = 0.022, PielM = 0.025,
                    AlaAnchoM = 0.035, AlaAltoM = 0.03, RadioAristaM = 0.004, RadioCeldaM = 0.01,
                    ColorR = 150, ColorG = 150, ColorB = 146, Apariencias = Concreto, DensidadKgM3 = 1150
                },
                new TipoLadrillo
                {
                    Clave = "BLOQUE_ALIG", Nombre = "Bloque aligerado de concreto", Material = "Concreto", Forma = "Bloque",
                    LargoM = 0.2, AnchoM = 0.4, AlturasM = new List<double> { 0.15, 0.2 },
                    TortaM = 0.05, ViguetaM = 0.1, CeldasAncho = 3, CeldasAlto = 1, TabiqueM = 0.025, PielM = 0.03,
                    RadioAristaM = 0.004, RadioCeldaM = 0.01,
                    ColorR = 150, ColorG = 150, ColorB = 146, Apariencias = Concreto,
                    Region = "Latinoamérica", DensidadKgM3 = 1000
                },
            };
            // Catalogues saved with a lower Version are merged with this list on load, so raising
            // this number pushes changed built-in entries into existing saved files.
            return new CatalogoLadrillo { Version = 2, Tipos = tipos };
        }

        /// <summary>
        /// System.Text.Json uses this public parameterless constructor when it deserialises the
        /// saved catalogue.
        /// </summary>
        public CatalogoLadrillo()
        {
        }
    }
}

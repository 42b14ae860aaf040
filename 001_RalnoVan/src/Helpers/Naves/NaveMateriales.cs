/*
 * Resolves the Revit material used to draw each shed part and gives a density per finish for
 * weights. Para maps a piece or finish to a fixed Spec record. Obtener finds that name in the
 * document, or creates and colours the material when it is absent. Apariencia then sets its class,
 * its brick pattern and an appearance asset, which CrearApariencia clones from the generic base
 * that BaseGenerica picks once. Material ids, the base asset and the brick pattern are cached per
 * instance, so they belong to the document given to the constructor. Every edit needs the open
 * transaction Revit requires for model changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Visual;

namespace RalnoVan.Helpers.Naves
{
    /// <summary>
    /// Materiales de la biblioteca de Revit para TODO el modelo de la nave, no solo la estructura
    /// metálica. Cubre el acero de la estructura y de las planchas, el galvanizado de pernos y fijaciones y
    /// la chapa plegada de las puertas. También la calamina prepintada de la cubierta y de los muros, el vidrio
    /// de los ventanales y la celosía de aluminio. Y la canaleta y los bajantes de PVC, los lucernarios de
    /// policarbonato, la lana de vidrio y el zócalo de albañilería.
    ///
    /// <para>El material se busca por nombre antes de crearse y, si ya existe, se REUTILIZA tal cual: solo al
    /// crearlo se le fijan color, brillo y transparencia.</para>
    ///
    /// <para>Los propios llevan el prefijo "CJS ".</para>
    ///
    /// <para>La apariencia se clona de una apariencia genérica del proyecto, o de la biblioteca si el proyecto no
    /// tiene ninguna. A la copia se le quitan las texturas conectadas y se le ajustan color, brillo, reflejo y
    /// transparencia.</para>
    /// </summary>
    public sealed class NaveMateriales
    {
        private readonly Document _doc;
        private readonly string _acero;
        /// <summary>Apariencia genérica que sirve de plantilla a las nuestras.</summary>
        private AppearanceAssetElement _base;
        /// <summary>
        /// Set as soon as the base search runs, so a null _base is remembered too and the search is
        /// never repeated.
        /// </summary>
        private bool _baseBuscada;
        /// <summary>
        /// Material ids by name, ignoring case like the lookup in Obtener; a failed lookup is
        /// stored as InvalidElementId and is not retried.
        /// </summary>
        private readonly Dictionary<string, ElementId> _cache = new Dictionary<string, ElementId>(StringComparer.OrdinalIgnoreCase);

        public NaveMateriales(Document doc, string materialAcero)
        {
            _doc = doc;
            // Trimming makes " S275 " and "S275" give the same names, e.g. "CJS S275 ·
            // estructura".
            _acero = string.IsNullOrWhiteSpace(materialAcero) ? "Acero A36" : materialAcero.Trim();
        }

        /// <summary>
        /// La ficha de cada material: nombre, color, brillo, reflejo, clase y, si procede, transparencia.
        /// </summary>
        private Spec Estructura => new Spec("CJS " + _acero + " · estructura", 92, 104, 118, 0.45, 0.10, "Metal");
        /// <summary>
        /// Estructura and Planchas are instance properties because their names carry the steel
        /// grade; the rest are fixed. Arguments are RGB bytes, then gloss and reflectivity as
        /// fractions from 0 to 1, then the material class.
        /// </summary>
        private Spec Planchas => new Spec("CJS " + _acero + " · planchas", 74, 84, 96, 0.40, 0.10, "Metal");
        private static Spec Galvanizado => new Spec("CJS Acero galvanizado", 168, 172, 178, 0.55, 0.65, "Metal", metal: true);
        private static Spec Soldadura => new Spec("CJS Cordón de soldadura", 58, 58, 62, 0.30, 0.30, "Metal", metal: true);
        private static Spec Goma => new Spec("CJS Caucho EPDM", 28, 28, 30, 0.15, 0.03, "Plástico");
        private static Spec Aluminio => new Spec("CJS Aluminio anodizado", 188, 192, 196, 0.70, 0.75, "Metal", metal: true);
        /// <summary>
        /// Only the glass and polycarbonate specs are transparent, so only they get a refraction
        /// index written in CrearApariencia.
        /// </summary>
        private static Spec Vidrio => new Spec("CJS Vidrio templado", 186, 214, 230, 0.95, 0.08, "Vidrio", transparencia: 0.85, refraccion: 1.52);
        private static Spec Inoxidable => new Spec("CJS Acero inoxidable", 205, 208, 212, 0.85, 0.80, "Metal", metal: true);
        private static Spec ChapaPuerta => new Spec("CJS Chapa plegada portón", 62, 74, 88, 0.50, 0.12, "Pintura");
        private static Spec CalaminaTecho => new Spec("CJS Calamina prepintada techo", 176, 184, 192, 0.55, 0.15, "Metal");
        private static Spec CalaminaMuro => new Spec("CJS Calamina prepintada muro", 212, 218, 224, 0.50, 0.12, "Metal");
        private static Spec Pvc => new Spec("CJS PVC gris", 196, 198, 200, 0.35, 0.05, "Plástico");
        private static Spec Policarbonato => new Spec("CJS Policarbonato traslúcido", 226, 238, 250, 0.90, 0.07, "Plástico", transparencia: 0.60, refraccion: 1.58);
        private static Spec Lana => new Spec("CJS Lana de vidrio", 236, 206, 112, 0.02, 0.02, "Aislamiento");
        /// <summary>
        /// The ladrillo flag makes Apariencia add the brick surface pattern to this material.
        /// </summary>
        private static Spec Ladrillo => new Spec("CJS Albañilería de ladrillo", 164, 78, 52, 0.05, 0.03, "Albañilería", ladrillo: true);

        /// <summary>El material de una pieza, según su acabado. Distingue el acero PROPIO del embebido.</summary>
        public ElementId Para(NavePieza pieza, NaveAcabado acabado)
        {
            // NaveAcabado.Pieza and any finish not listed fall back to the per-piece mapping, so
            // an explicit finish overrides the piece default.
            switch (acabado)
            {
                case NaveAcabado.Pieza: return Para(pieza);
                case NaveAcabado.Estructura: return Obtener(Estructura);
                case NaveAcabado.Galvanizado: return Obtener(Galvanizado);
                case NaveAcabado.Goma: return Obtener(Goma);
                case NaveAcabado.Aluminio: return Obtener(Aluminio);
                case NaveAcabado.Vidrio: return Obtener(Vidrio);
                case NaveAcabado.Inoxidable: return Obtener(Inoxidable);
                case NaveAcabado.ChapaPuerta: return Obtener(ChapaPuerta);
                case NaveAcabado.CalaminaTecho: return Obtener(CalaminaTecho);
                case NaveAcabado.CalaminaMuro: return Obtener(CalaminaMuro);
                case NaveAcabado.Pvc: return Obtener(Pvc);
                default: return Para(pieza);
            }
        }

        /// <summary>Densidad por acabado, para los pesos de la BOM (no todo es acero).</summary>
        public static double Densidad(NaveAcabado acabado)
        {
            // Densities in kg/m³. Every finish not listed, including galvanised, stainless, door
            // sheet and roof or wall sheeting, is weighed as steel at 7850.
            switch (acabado)
            {
                case NaveAcabado.Goma: return 1300;
                case NaveAcabado.Aluminio: return 2700;
                case NaveAcabado.Vidrio: return 2500;
                case NaveAcabado.Pvc: return 1400;
                default: return 7850;
            }
        }

        /// <summary>El material con el que se debe dibujar una pieza de la nave.</summary>
        public ElementId Para(NavePieza pieza)
        {
            // Fasteners and gutter brackets are galvanised, and plates and stiffeners use the
            // darker plate steel. Any piece not listed gets the structural steel.
            switch (pieza)
            {
                case NavePieza.Perno:
                case NavePieza.PernoConexion:
                case NavePieza.FijacionTecho:
                case NavePieza.FijacionMuro:
                case NavePieza.SoporteCanaleta:
                    return Obtener(Galvanizado);
                case NavePieza.Soldadura: return Obtener(Soldadura);
                case NavePieza.PlacaBase:
                case NavePieza.Cartela:
                case NavePieza.CartelaRodilla:
                case NavePieza.PlacaExtremo:
                case NavePieza.Rigidizador: return Obtener(Planchas);
                case NavePieza.CoberturaTecho:
                case NavePieza.Marquesina: return Obtener(CalaminaTecho);
                case NavePieza.CoberturaMuro:
                case NavePieza.Fascia:
                case NavePieza.Remate: return Obtener(CalaminaMuro);
                case NavePieza.Claraboya: return Obtener(Policarbonato);
                case NavePieza.Aislamiento: return Obtener(Lana);
                case NavePieza.Zocalo: return Obtener(Ladrillo);
                case NavePieza.Canaleta:
                case NavePieza.Bajante: return Obtener(Pvc);
                case NavePieza.PortonCorredizo:
                case NavePieza.PuertaEnrollable:
                case NavePieza.PuertaPeatonal: return Obtener(ChapaPuerta);
                case NavePieza.VentanaAluminio: return Obtener(Vidrio);
                case NavePieza.CelosiaVentilacion: return Obtener(Aluminio);
                default: return Obtener(Estructura);
            }
        }

        /// <summary>
        /// Returns InvalidElementId when the material can be neither found nor created, and gives
        /// that same id on every later call for the name.
        /// </summary>
        private ElementId Obtener(Spec s)
        {
            if (_cache.TryGetValue(s.Nombre, out ElementId guardado)) return guardado;
            ElementId id = ElementId.InvalidElementId;
            try
            {
                // An existing material with the same name, ignoring case, is reused, and its
                // colour, shininess and transparency are left untouched.
                Material material = new FilteredElementCollector(_doc)
                    .OfClass(typeof(Material)).Cast<Material>()
                    .FirstOrDefault(m => string.Equals(m.Name, s.Nombre, StringComparison.OrdinalIgnoreCase));
                // Only a newly created material takes the Spec values. Shininess runs 0–128, while
                // smoothness and transparency run 0–100. Structural steel, with Brillo 0.45, gets
                // Shininess 58 and Smoothness 45; glass, with Transparencia 0.85, gets 85.
                if (material == null && _doc.GetElement(Material.Create(_doc, s.Nombre)) is Material creado)
                {
                    creado.Color = new Autodesk.Revit.DB.Color(s.R, s.G, s.B);
                    creado.Shininess = (int)Math.Round(s.Brillo * 128);
                    creado.Smoothness = (int)Math.Round(s.Brillo * 100);
                    creado.Transparency = (int)Math.Round(s.Transparencia * 100);
                    material = creado;
                }
                if (material != null)
                {
                    // Runs for reused materials too, so their class, brick pattern and appearance
                    // can still change.
                    Apariencia(material, s);
                    id = material.Id;
                }
            }
            catch (Exception ex)
            {
                // Any failure is only logged; the id stays invalid and is cached below.
                Log.Debug("NaveMateriales.Obtener(" + s.Nombre + "): " + ex.Message);
            }
            _cache[s.Nombre] = id;
            return id;
        }

        private void Apariencia(Material material, Spec s)
        {
            // The class is written only when it differs, so a material that already matches is not
            // modified.
            try { if (!string.Equals(material.MaterialClass, s.Clase, StringComparison.Ordinal)) material.MaterialClass = s.Clase; }
            catch (Exception ex) { Log.Debug("NaveMateriales clase (" + s.Nombre + "): " + ex.Message); }

            if (s.Ladrillo)
            {
                try
                {
                    // The pattern and its light mortar foreground colour are set only when the
                    // material does not already use this pattern.
                    ElementId patron = PatronLadrillo();
                    if (patron != ElementId.InvalidElementId && material.SurfaceForegroundPatternId != patron)
                    {
                        material.SurfaceForegroundPatternId = patron;
                        material.SurfaceForegroundPatternColor = new Autodesk.Revit.DB.Color(214, 196, 180);
                    }
                }
                catch (Exception ex) { Log.Debug("NaveMateriales patrón (" + s.Nombre + "): " + ex.Message); }
            }

            try
            {
                // Si el material ya lleva una apariencia propia (prefijo "CJS "), se respeta.
                if (material.AppearanceAssetId != ElementId.InvalidElementId
                    && _doc.GetElement(material.AppearanceAssetId) is AppearanceAssetElement actual
                    && actual.Name.StartsWith("CJS ", StringComparison.OrdinalIgnoreCase))
                    return;
                // Any other or missing appearance is replaced by one named after the Spec. A null
                // result, when no generic base exists, leaves the current appearance in place.
                AppearanceAssetElement nuevo = CrearApariencia(s);
                if (nuevo != null) material.AppearanceAssetId = nuevo.Id;
            }
            catch (Exception ex) { Log.Debug("NaveMateriales apariencia (" + s.Nombre + "): " + ex.Message); }
        }

        /// <summary>
        /// An asset already carrying the Spec name is reused without being edited again. Otherwise
        /// the generic base is duplicated and the copy is edited inside an
        /// AppearanceAssetEditScope, whose changes last only once committed.
        /// </summary>
        private AppearanceAssetElement CrearApariencia(Spec s)
        {
            AppearanceAssetElement existente = AppearanceAssetElement.GetAppearanceAssetElementByName(_doc, s.Nombre);
            if (existente != null) return existente;
            AppearanceAssetElement baseGenerica = BaseGenerica();
            if (baseGenerica == null) return null;
            AppearanceAssetElement nueva = baseGenerica.Duplicate(s.Nombre);
            using (AppearanceAssetEditScope scope = new AppearanceAssetEditScope(_doc))
            {
                Asset asset = scope.Start(nueva.Id);
                // Se quitan las texturas conectadas para que manden el color y los valores de la ficha.
                foreach (string textura in Texturas)
                    if (asset.FindByName(textura) is AssetProperty tex && tex.NumberOfConnectedProperties > 0)
                        tex.RemoveConnectedAsset();
                // The diffuse colour takes the Spec RGB; properties missing from the base are
                // skipped here and in Doble.
                if (asset.FindByName("generic_diffuse") is AssetPropertyDoubleArray4d difuso)
                    difuso.SetValueAsColor(new Autodesk.Revit.DB.Color(s.R, s.G, s.B));
                Doble(asset, "generic_glossiness", s.Brillo);
                Doble(asset, "generic_reflectivity_at_0deg", s.Reflejo);
                // Metals brighten at grazing angles: galvanised 0.65 becomes 0.85, and stainless
                // 0.80 is capped at 1. Every non-metal uses 0.5.
                Doble(asset, "generic_reflectivity_at_90deg", s.Metal ? Math.Min(1, s.Reflejo + 0.20) : 0.5);
                Doble(asset, "generic_transparency", s.Transparencia);
                // Opaque specs keep the base refraction value; only transparent ones write
                // Refraccion.
                if (s.Transparencia > 0) Doble(asset, "generic_refraction_index", s.Refraccion);
                if (asset.FindByName("generic_is_metal") is AssetPropertyBoolean metal) metal.Value = s.Metal;
                scope.Commit(true);
            }
            return nueva;
        }

        /// <summary>
        /// Properties whose connected texture maps are removed, so the Spec values are not
        /// overridden by a map.
        /// </summary>
        private static readonly string[] Texturas =
        {
            "generic_diffuse", "generic_bump_map", "generic_transparency", "generic_cutout_opacity",
            "generic_reflectivity_at_0deg", "generic_reflectivity_at_90deg", "generic_glossiness",
        };

        /// <summary>
        /// Writes only when the named property exists and is a double; otherwise it does nothing.
        /// </summary>
        private static void Doble(Asset asset, string nombre, double valor)
        {
            if (asset.FindByName(nombre) is AssetPropertyDouble p) p.Value = valor;
        }

        /// <summary>
        /// Apariencia genérica a clonar: la primera del proyecto con propiedades genéricas o, si no hay
        /// ninguna, una creada a partir de la biblioteca de Revit. Se busca una sola vez.
        /// </summary>
        private AppearanceAssetElement BaseGenerica()
        {
            // When the search fails or finds nothing, _base stays null and CrearApariencia returns
            // null for every Spec.
            if (_baseBuscada) return _base;
            _baseBuscada = true;
            try
            {
                foreach (AppearanceAssetElement aae in new FilteredElementCollector(_doc).OfClass(typeof(AppearanceAssetElement)).Cast<AppearanceAssetElement>())
                {
                    Asset asset = null;
                    try { asset = aae.GetRenderingAsset(); } catch (Exception ex) { Log.Debug("NaveMateriales.BaseGenerica: " + ex.Message); }
                    // A base must have both generic_diffuse and generic_is_metal, the properties
                    // CrearApariencia relies on.
                    if (asset?.FindByName("generic_diffuse") != null && asset.FindByName("generic_is_metal") != null)
                    {
                        _base = aae;
                        return _base;
                    }
                }
                // As a fallback, the first library appearance with the same two properties is
                // copied into the project as "CJS Base genérica".
                Asset generico = _doc.Application.GetAssets(AssetType.Appearance)
                    .FirstOrDefault(a => a.FindByName("generic_diffuse") != null && a.FindByName("generic_is_metal") != null);
                if (generico != null) _base = AppearanceAssetElement.Create(_doc, "CJS Base genérica", generico);
            }
            catch (Exception ex) { Log.Debug("NaveMateriales.BaseGenerica: " + ex.Message); }
            return _base;
        }

        private ElementId _patronLadrillo = ElementId.InvalidElementId;

        /// <summary>
        /// El patrón de ladrillo a soga: hiladas horizontales y juntas verticales desfasadas entre hiladas.
        /// </summary>
        private ElementId PatronLadrillo()
        {
            // Cached after the first lookup or creation; an existing pattern of that name is
            // reused before a new one is built.
            if (_patronLadrillo != ElementId.InvalidElementId) return _patronLadrillo;
            FillPatternElement existente = FillPatternElement.GetFillPatternElementByName(_doc, FillPatternTarget.Model, "CJS Ladrillo en soga");
            if (existente != null) return _patronLadrillo = existente.Id;
            FillPattern patron = new FillPattern("CJS Ladrillo en soga", FillPatternTarget.Model, FillPatternHostOrientation.AsText);
            const double hilada = 0.32808398950131235, paso = 0.4101049868766404;       // 0,10 m y 0,125 m, en pies
            // Bed joints: horizontal lines one course apart, with no shift between them.
            FillGrid sogas = new FillGrid { Angle = 0, Origin = new UV(0, 0), Offset = hilada, Shift = 0 };
            // Head joints: vertical lines one step apart, each drawn as a dash one course long
            // followed by an equal gap. Each line is shifted one course along its length from the
            // previous one. Joints in one course therefore fall every two steps (0,25 m),
            // staggered half a brick from the next course.
            FillGrid tizones = new FillGrid { Angle = System.Math.PI / 2, Origin = new UV(0, 0), Offset = paso, Shift = hilada };
            tizones.SetSegments(new System.Collections.Generic.List<double> { hilada, hilada });
            patron.SetFillGrids(new System.Collections.Generic.List<FillGrid> { sogas, tizones });
            return _patronLadrillo = FillPatternElement.Create(_doc, patron).Id;
        }

        /// <summary>
        /// Immutable material record. Brillo, Reflejo and Transparencia are fractions that Obtener
        /// and CrearApariencia scale, and Refraccion defaults to 1 for opaque specs.
        /// </summary>
        private sealed class Spec
        {
            public Spec(string nombre, byte r, byte g, byte b, double brillo, double reflejo, string clase, bool metal = false,
                double transparencia = 0, double refraccion = 1, bool ladrillo = false)
            {
                Nombre = nombre; R = r; G = g; B = b; Brillo = brillo; Reflejo = reflejo; Clase = clase;
                Metal = metal; Transparencia = transparencia; Refraccion = refraccion; Ladrillo = ladrillo;
            }

            public string Nombre { get; }
            public byte R { get; }
            public byte G { get; }
            public byte B { get; }
            public double Brillo { get; }
            public double Reflejo { get; }
            public string Clase { get; }
            public bool Metal { get; }
            public double Transparencia { get; }
            public double Refraccion { get; }
            public bool Ladrillo { get; }
        }
    }
}

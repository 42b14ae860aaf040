/*
 * Builds the model in three kinds of step that share state through a few maps. Fases and Unidades
 * adjust the document's settings. CrearHueco and CrearLineaModelo each turn one element record
 * into one element and return null when they cannot. Separaciones and Conectar work over the whole
 * package or the whole set of created elements. `_creados` links source ids to new elements, so an
 * opening's host must be recorded there before the opening is built, and Conectar must run after
 * every element exists. Every step writes counters, messages and timings into `result`, and Etapa
 * brackets the steps to time them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Diagnostics2;

namespace MelmeBex.Commands.PuenteVersiones
{
    /// <summary>
    /// Reconstruye un paquete dentro de un documento.
    /// </summary>
    internal sealed partial class PuenteImportador
    {
        private readonly Document _doc;
        private readonly Autodesk.Revit.ApplicationServices.Application _app;
        private readonly PaqueteModelo package;
        private readonly IReadOnlyList<string> _carpetasFamilias;
        private readonly PuenteEscrituraParametros _param;
        private readonly Dictionary<long, TipoDto> _tipos;
        private readonly ResultadoImportacion result = new ResultadoImportacion();
        /// <summary>
        /// Maps a source level id to the level in this document. CrearHueco reads the top level of
        /// an unhosted opening from it, so levels must be filled before openings are built.
        /// </summary>
        private readonly Dictionary<long, ElementId> _niveles = new Dictionary<long, ElementId>();
        /// <summary>
        /// Maps each source element id to the element made for it. Openings look up their host
        /// here, separations register here and Conectar walks it, so an element missing from it is
        /// never a host and is never reconnected.
        /// </summary>
        private readonly Dictionary<long, ElementId> _creados = new Dictionary<long, ElementId>();
        private readonly Dictionary<string, ElementId> _materiales = new Dictionary<string, ElementId>(StringComparer.OrdinalIgnoreCase);
        private Dictionary<string, Family> _familias;
        private Dictionary<string, string> _rfaDisponibles;
        private PuenteFamilias _reconstruidas;
        private readonly Dictionary<string, ElementId> _tiposForma = new Dictionary<string, ElementId>();
        private readonly Dictionary<long, ElementId> _tiposResueltos = new Dictionary<long, ElementId>();
        private Stopwatch _etapa;
        private string _nombreEtapa = "";
        private HashSet<long> _anfitriones;
        /// <summary>
        /// Holds source ids that were built as shapes rather than native elements. CrearHueco
        /// refuses them as hosts.
        /// </summary>
        private readonly HashSet<long> _comoForma = new HashSet<long>();
        private readonly HashSet<ElementId> _simbolosConParametros = new HashSet<ElementId>();
        private readonly HashSet<long> _recreadas = new HashSet<long>();
        private readonly Dictionary<string, ElementId> _tiposDatum = new Dictionary<string, ElementId>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<long, ElementId> _vistas = new Dictionary<long, ElementId>();
        private Dictionary<string, ElementId> _filtrosVista = new Dictionary<string, ElementId>(StringComparer.OrdinalIgnoreCase);

        public PuenteImportador(Document doc, Autodesk.Revit.ApplicationServices.Application app, PaqueteModelo paq, IEnumerable<string> carpetasFamilias)
        {
            _doc = doc;
            _app = app;
            package = paq;
            // Distintas, en el orden de la lista
            _carpetasFamilias = (carpetasFamilias ?? Enumerable.Empty<string>())
                .Where(c => !string.IsNullOrWhiteSpace(c) && Directory.Exists(c)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // The parameter writer gets the source version and is shared by every step; Fases
            // fills its phase map.
            _param = new PuenteEscrituraParametros(doc, app, paq.VersionOrigen);
            // Types are keyed by id. When the package lists the same id twice, the first entry is
            // kept and the rest are dropped, so ToDictionary never throws on a duplicate key.
            _tipos = paq.Tipos.GroupBy(t => t.Id).ToDictionary(g => g.Key, g => g.First());
        }

        /// <summary>
        /// Closes the running stage and opens the next. The previous stage's time goes to Tiempos
        /// rounded to whole seconds, so 2.6 s gives "Name: 3 s". An empty name stops timing without
        /// starting a stage, so a final Etapa("") is needed to record the last stage.
        /// </summary>
        private void Etapa(string nombre)
        {
            if (_etapa != null) result.Tiempos.Add(_nombreEtapa + ": " + _etapa.Elapsed.TotalSeconds.ToString("0") + " s");
            _nombreEtapa = nombre;
            _etapa = nombre.Length == 0 ? null : Stopwatch.StartNew();
        }
        /// <summary>
        /// Clases que no se crean a partir de su geometria.
        /// </summary>
        private static bool SinGeometria(ElementoDto e) => e.Clase == "Opening" || e.Clase == "ModelLine"
            || e.Clase == "RoomSep" || e.Clase == "SpaceSep"
            || e.Clase == "Room" || e.Clase == "Space";
        /// <summary>
        /// Nombres de las fases que ya tenga la plantilla. Revit no deja crear fases por programa,
        /// asi que las importadas hay que casarlas con las que ya existen.
        /// </summary>
        // Se pide a la plantilla sus fases y se renombran en el mismo orden. Si el
        // documento origen tiene más fases que la plantilla, se juntan las que faltan
        // y se deja aviso, porque Revit no deja crear fases por programa.
        private void Fases()
        {
            // With no source phases or no template phases nothing is mapped, and the phase map in
            // `_param` stays as it was.
            if (package.Fases.Count == 0) return;
            var fases = _doc.Phases.Cast<Phase>().ToList();
            if (fases.Count == 0) return;
            int numero = package.Fases.Count;
            for (int i = 0; i < numero; i++)
            {
                // The last source phase always goes to the last template phase, and the others go
                // by index, capped at the last. With 3 source phases and 5 template ones, 0→0,
                // 1→1, 2→4. With 5 and 3, 0→0, 1→1, and 2, 3 and 4 all go to 2, which is renamed
                // in turn and ends with the name of source phase 4.
                Phase f = (i == numero - 1) ? fases[fases.Count - 1] : fases[Math.Min(i, fases.Count - 1)];
                _param.Fases[package.Fases[i]] = f.Id;   // aun cuando coincidan, el empaquetado guarda el nombre
                if (f.Name != package.Fases[i])
                {
                    // A rename that is refused is logged and the loop goes on. The mapping above
                    // is already stored, so the phase is still used under its old name.
                    try { f.Name = package.Fases[i]; }
                    catch (Exception ex) { ErrorLogger.LogException("MelmeBex", "Puente.Fase", ex); }
                }
            }
            if (numero > fases.Count)
                result.Detalle.Add("El origen tiene " + numero + " fases y la plantilla " + fases.Count + ": Revit no permite crear fases por programa; las fases que faltan se juntan con la siguiente.");
            // Runs once, after every rename, so whatever `_param` clears is cleared only when the
            // phase names are final.
            _param.OlvidarCache();
        }
        private List<FamilySymbol> _simbolosAnotacion;

        /// <summary>
        /// Las unidades del proyecto. Se intentan y cualquier especificacion que no se deje
        /// aplicar se registra: trabajar en otras unidades cambia los valores que escribimos.
        /// </summary>
        private void Unidades()
        {
            if (package.Unidades.Count == 0) return;
            try
            {
                Units uni = _doc.GetUnits();
                var especificaciones = SpecUtils.GetAllSpecs();
                var unidades = UnitUtils.GetAllUnits();
                foreach (UnidadDto u in package.Unidades)
                {
                    // Specs and units are matched by comparing ids after RemoveLastSegment on both
                    // sides, so ids that differ only in what that call removes count as equal. A
                    // spec or unit with no match is skipped without a message.
                    ForgeTypeId spec = especificaciones.FirstOrDefault(s => RemoveLastSegment(s.TypeId) == RemoveLastSegment(u.Especificacion));
                    ForgeTypeId unit = unidades.FirstOrDefault(x => RemoveLastSegment(x.TypeId) == RemoveLastSegment(u.Unidad));
                    if (spec == null || unit == null) continue;
                    try
                    {
                        // The format starts from the unit's defaults. The stored precision
                        // replaces the default accuracy only when the unit accepts it; otherwise
                        // the default stays.
                        FormatOptions fo = new FormatOptions(unit);
                        if (fo.IsValidAccuracy(u.Precision)) fo.Accuracy = u.Precision;
                        uni.SetFormatOptions(spec, fo);
                    }
                    catch (Exception ex) { ErrorLogger.LogException("MelmeBex", "Puente.Unidad", ex); }
                }
                // Options are set on a copy of the units and written back once at the end. A
                // failure on one spec loses only that spec and is logged, while an error here or
                // in reading the units is reported in Detalle.
                _doc.SetUnits(uni);
            }
            catch (Exception ex) { result.Detalle.Add("Unidades: " + ex.Message); }
        }
        /// <summary>
        /// El hueco hospedado se abre en su anfitrion: por dos puntos si es rectangular
        /// en un muro y si no por su contorno. Sin anfitrion se abre entre dos niveles.
        /// </summary>
        private Element CrearHueco(ElementoDto e)
        {
            if (e.AnfitrionId >= 0)
            {
                ElementId huespedId;
                // A hosted opening needs its host already created in this run and built natively.
                // A host made as a shape, or not created yet, gives no opening, and the caller
                // gets null.
                if (!_creados.TryGetValue(e.AnfitrionId, out huespedId) || _comoForma.Contains(e.AnfitrionId)) return null;
                Element huesped = _doc.GetElement(huespedId);
                if (huesped == null) return null;
                // Only the first two points are used, as the rectangle's corners; any further
                // points are ignored.
                if (e.Rectangular && e.Puntos != null && e.Puntos.Count >= 2 && huesped is Wall mRect)
                    return _doc.Create.NewOpening(mRect, PuenteGeometria.ToXyz(e.Puntos[0]), PuenteGeometria.ToXyz(e.Puntos[1]));
                CurveArray perfil = BuildContourCurves(e); if (perfil == null) return null;
                // Primero perpendicular a la cara; si Revit lo rechaza, sin esa condicion.
                try { return _doc.Create.NewOpening(huesped, perfil, true); }
                catch { return _doc.Create.NewOpening(huesped, perfil, false); }
            }
            // An unhosted opening needs a contour, a bottom level from Nivel and a top level
            // mapped through `_niveles`, and any one missing gives null. The bottom level is
            // looked up only when a contour exists.
            CurveArray contorno = BuildContourCurves(e);
            Level inf = contorno == null ? null : _doc.GetElement(Nivel(e)) as Level;
            if (contorno == null || inf == null) return null;
            Level sup = _niveles.TryGetValue(e.NivelSuperiorId, out ElementId supId) ? _doc.GetElement(supId) as Level : null;
            if (sup == null) return null;
            return _doc.Create.NewOpening(inf, sup, contorno);
        }
        // El estilo de linea se busca por nombre, una sola vez y sin distinguir
        // mayusculas. Cuando no esta, la linea se deja con su estilo por defecto.
        private Dictionary<string, GraphicsStyle> _estilosLinea;
        private GraphicsStyle EstiloLinea(string nombre)
        {
            if (nombre == null) return null;
            if (_estilosLinea == null)
            {
                _estilosLinea = new Dictionary<string, GraphicsStyle>(StringComparer.OrdinalIgnoreCase);
                Category lineas = _doc.Settings.Categories.get_Item(BuiltInCategory.OST_Lines);
                if (lineas != null)
                    foreach (Category s in lineas.SubCategories)
                    {
                        GraphicsStyle gs = s.GetGraphicsStyle(GraphicsStyleType.Projection);
                        // Subcategories whose names differ only in case share one key, and the
                        // first one met is kept. One without a projection style is left out, so
                        // asking for it gives null.
                        if (gs != null && !_estilosLinea.ContainsKey(s.Name)) _estilosLinea[s.Name] = gs;
                    }
            }
            return _estilosLinea.TryGetValue(nombre, out GraphicsStyle gg) ? gg : null;
        }

        /// <summary>
        /// El plano de trabajo de la linea. Si no lleva origen y ejes completos no hay plano.
        /// </summary>
        private SketchPlane PlanoDe(ElementoDto e)
        {
            if (e.PlanoOrigen == null || e.PlanoX == null || e.PlanoY == null) return null;
            // Each call creates a new sketch plane in the document, even for lines that lie on the
            // same plane.
            return SketchPlane.Create(_doc, Plane.CreateByOriginAndBasis(
                PuenteGeometria.ToXyz(e.PlanoOrigen), PuenteGeometria.ToXyz(e.PlanoX), PuenteGeometria.ToXyz(e.PlanoY)));
        }

        /// <summary>
        /// La linea de modelo se dibuja sobre su plano, con su estilo si existe.
        /// </summary>
        private Element CrearLineaModelo(ElementoDto e)
        {
            if (e.Curva == null) return null;
            // Only the first curve the geometry yields is drawn; any others are ignored.
            Curve ln = PuenteGeometria.Curvas(e.Curva).FirstOrDefault();
            if (ln == null) return null;
            SketchPlane sk = PlanoDe(e);
            if (sk == null) return null;
            ModelCurve mc = _doc.Create.NewModelCurve(ln, sk);
            GraphicsStyle estilo = EstiloLinea(e.Estilo);
            if (estilo != null) mc.LineStyle = estilo;
            return mc;
        }

        /// <summary>
        /// Las divisiones de espacios y de habitaciones.
        /// </summary>
        private void Separaciones()
        {
            // Each separation runs in its own sub-transaction, so a failure rolls back only that
            // one and is written to Detalle. A SubTransaction needs a transaction already open on
            // the document, which the caller must provide.
            List<ElementoDto> seps = package.Elementos.Where(x => x.Clase == "RoomSep" || x.Clase == "SpaceSep").ToList();
            if (seps.Count == 0) return;
            // The first floor-plan view type found is used for every provisional plan. With none,
            // levels that have no plan get no separations.
            ViewFamilyType vft = new FilteredElementCollector(_doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
                .FirstOrDefault(t => t.ViewFamily == ViewFamily.FloorPlan);
            // Una planta por nivel; si el nivel no tiene, se crea una provisional.
            var vistas = new Dictionary<ElementId, ViewPlan>();
            var provisionales = new List<ElementId>();
            foreach (ElementoDto e in seps)
                using (SubTransaction sub = new SubTransaction(_doc))
                {
                    sub.Start();
                    try
                    {
                        ElementId nivelId = Nivel(e);
                        if (nivelId == ElementId.InvalidElementId || e.Curva == null) { sub.RollBack(); continue; }
                        // Plans are cached per level once a separation on it commits, provisional
                        // ones included, so a second separation on the same level reuses the view.
                        bool provisional = false;
                        if (!vistas.TryGetValue(nivelId, out ViewPlan vista))
                        {
                            vista = new FilteredElementCollector(_doc).OfClass(typeof(ViewPlan)).Cast<ViewPlan>()
                                .FirstOrDefault(v => !v.IsTemplate && v.GenLevel?.Id == nivelId);
                            if (vista == null && vft != null)
                            {
                                vista = ViewPlan.Create(_doc, vft.Id, nivelId);
                                provisional = true;
                            }
                            if (vista == null) { sub.RollBack(); continue; }
                        }
                        SketchPlane sk = PlanoDe(e);
                        CurveArray perfil = new CurveArray();
                        foreach (Curve c in PuenteGeometria.Curvas(e.Curva)) perfil.Append(c);
                        if (sk == null || perfil.Size == 0) { sub.RollBack(); continue; }
                        ModelCurveArray creadas = e.Clase == "RoomSep"
                            ? _doc.Create.NewRoomBoundaryLines(sk, perfil, vista)
                            : _doc.Create.NewSpaceBoundaryLines(sk, perfil, vista);
                        // Only the first line created receives the parameters and is recorded in
                        // `_creados`. Nativos rises once per separation, not once per segment.
                        if (creadas.Size > 0 && creadas[0] is Element nueva)
                        {
                            _param.Aplicar(nueva, e.Parametros, e.UniqueId);
                            _creados[e.Id] = nueva.Id;
                            result.Nativos++;
                        }
                        sub.Commit();
                        if (!vistas.ContainsKey(nivelId))
                        {
                            vistas[nivelId] = vista;
                            if (provisional) provisionales.Add(vista.Id);
                        }
                    }
                    catch (Exception ex)
                    {
                        sub.RollBack();
                        result.Detalle.Add(e.Categoria + " " + e.Id + ": " + ex.Message);
                    }
                }
            // Las plantas provisionales se borran, salvo que se lleven separaciones consigo.
            foreach (ElementId id in provisionales)
                using (SubTransaction sub = new SubTransaction(_doc))
                {
                    sub.Start();
                    // Deleting a provisional plan is kept only if the number of separation lines
                    // does not fall. If it falls, those lines depended on the view, and the delete
                    // is rolled back so they survive: 12 lines before and 9 after rolls back,
                    // while 12 and 12 commits.
                    int antes = ContarSeparaciones();
                    try { _doc.Delete(id); if (ContarSeparaciones() < antes) sub.RollBack(); else sub.Commit(); }
                    catch (Exception ex) { sub.RollBack(); ErrorLogger.LogException("MelmeBex", "Puente.PlantaProvisional", ex); }
                }
        }
        /// <summary>
        /// Counts room and space separation lines across the whole document, not only those made
        /// here.
        /// </summary>
        private int ContarSeparaciones() => new FilteredElementCollector(_doc).OfCategory(BuiltInCategory.OST_RoomSeparationLines)
            .GetElementCount() + new FilteredElementCollector(_doc).OfCategory(BuiltInCategory.OST_MEPSpaceSeparationLines).GetElementCount();

        /// <summary>
        /// Vuelve a unir los conectores libres que coinciden en posicion y dominio.
        /// </summary>
        private void Conectar()
        {
            // Only End and Curve connectors of created elements are gathered. Shapes, and elements
            // that are neither MEP curves nor family instances with an MEP model, add none.
            var puntas = new List<Connector>();
            foreach (KeyValuePair<long, ElementId> par in _creados)
            {
                // Como forma este elemento no tiene conectores
                if (_comoForma.Contains(par.Key)) continue;
                Element e = _doc.GetElement(par.Value);
                ConnectorManager cm = (e as MEPCurve)?.ConnectorManager ?? (e as FamilyInstance)?.MEPModel?.ConnectorManager;
                if (cm == null) continue;
                foreach (Connector c in cm.Connectors)
                    if (c.ConnectorType == ConnectorType.End || c.ConnectorType == ConnectorType.Curve) puntas.Add(c);
            }
            int unidas = 0;
            // Connectors are grouped by origin, rounded to three decimals in internal units,
            // together with their domain. 1.0004 and 0.9996 both round to 1.000 and share a group,
            // while 1.0004 and 1.0006 round to 1.000 and 1.001 and do not, though they are closer.
            foreach (var grupo in puntas.GroupBy(c => (Math.Round(c.Origin.X, 3), Math.Round(c.Origin.Y, 3), Math.Round(c.Origin.Z, 3), c.Domain)))
            {
                List<Connector> lista = grupo.ToList();
                for (int i = 0; i < lista.Count; i++)
                    for (int j = i + 1; j < lista.Count; j++)
                    {
                        Connector a = lista[i], b = lista[j];
                        // Each connector joins at most one other, because once one connects
                        // IsConnected is true and later pairs skip it. With A, B and C in one
                        // group, A joins B, and the pairs A with C and B with C are skipped;
                        // connectors of the same element are never paired.
                        if (a.Owner.Id == b.Owner.Id || a.IsConnectedTo(b) || a.IsConnected || b.IsConnected) continue;
                        // A refused connection is logged and not counted, and the remaining pairs
                        // are still tried.
                        try { a.ConnectTo(b); unidas++; }
                        catch (Exception ex) { ErrorLogger.LogException("MelmeBex", "Puente.Conectar", ex); }
                    }
            }
            if (unidas > 0) result.Detalle.Add("Conexiones de instalaciones restablecidas: " + unidas + ".");
        }
    }
}

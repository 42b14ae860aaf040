/*
 * Builds one model package from an open Revit document, ready to carry the model to another
 * program version. Exportar reads location, project information, materials, levels, grids, phases
 * and units, then walks every non-type element. Each element is either reused from a per-document
 * cache or rebuilt through Elemento, LineaModelo and Tipo. Family instances share one mesh list
 * per geometry hash, and types are gathered once per id. At the end the cache is replaced under a
 * lock with what this export produced. Marcar flags changed elements between exports so that they
 * are rebuilt next time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Annotations;
using App.BrickEdges;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.Structure;
using Diagnostics2;

namespace MelmeBex.Commands.PuenteVersiones
{
    internal static class PuenteExportador
    {
        /// <summary>
        /// Export results remembered for one document, so later exports can copy unchanged
        /// elements, types and shared meshes instead of reading them again.
        /// </summary>
        private sealed class Cache
        {
            /// <summary>
            /// False until the first export finishes, and reset to false every tenth export or
            /// after two hours, which forces a full rebuild.
            /// </summary>
            public bool Valida;
            /// <summary>
            /// Counts exports of this document and drives the every-tenth-export rebuild.
            /// </summary>
            public int Guardados;
            /// <summary>
            /// Time of the last full rebuild; later reuse passes leave it unchanged, so the
            /// two-hour limit counts from that rebuild.
            /// </summary>
            public DateTime Completa;
            public readonly Dictionary<long, ElementoDto> Elementos = new Dictionary<long, ElementoDto>();
            public readonly Dictionary<long, TipoDto> Tipos = new Dictionary<long, TipoDto>();
            public readonly Dictionary<string, List<MallaDto>> Geometrias = new Dictionary<string, List<MallaDto>>();
            /// <summary>
            /// Ids of elements or types changed since the last export; an element is rebuilt if its
            /// own id or its type id is here.
            /// </summary>
            public readonly HashSet<long> Sucios = new HashSet<long>();
        }
        /// <summary>
        /// One cache per document, keyed by ClaveDoc; all reads and writes of the dictionary happen
        /// under CerrojoCache.
        /// </summary>
        private static readonly Dictionary<string, Cache> Caches = new Dictionary<string, Cache>();
        private static readonly object CerrojoCache = new object();

        /// <summary>
        /// Model categories never exported as elements. Model lines and room or space separators
        /// are also listed here, but the main loop handles them before it checks this set.
        /// </summary>
        private static readonly HashSet<BuiltInCategory> CategoriasFuera = new HashSet<BuiltInCategory>
        {
            BuiltInCategory.OST_Cameras, BuiltInCategory.OST_Viewers, BuiltInCategory.OST_SectionBox,
            BuiltInCategory.OST_RvtLinks, BuiltInCategory.OST_SketchLines, BuiltInCategory.OST_SunStudy,
            BuiltInCategory.OST_ProjectBasePoint, BuiltInCategory.OST_SharedBasePoint, BuiltInCategory.OST_Levels,
            BuiltInCategory.OST_Grids, BuiltInCategory.OST_CLines, BuiltInCategory.OST_Lines,
            BuiltInCategory.OST_PipingSystem, BuiltInCategory.OST_DuctSystem, BuiltInCategory.OST_ElectricalCircuit,
            BuiltInCategory.OST_Areas, BuiltInCategory.OST_MEPSpaceSeparationLines, BuiltInCategory.OST_RoomSeparationLines,
            BuiltInCategory.OST_HVAC_Zones, BuiltInCategory.OST_AreaSchemeLines, BuiltInCategory.OST_VolumeOfInterest,
        };
        /// <summary>
        /// Runtime class names of elements that give no output by design, so a null result for them
        /// is not reported as skipped.
        /// </summary>
        private static readonly HashSet<string> NoElementos = new HashSet<string>
        {
            "Material", "ProjectInfo", "ViewSheet", "CurtainGridLine", "ConduitRun", "InternalOrigin",
            "SunAndShadowSettings", "AppearanceAssetElement", "AnalysisDisplayStyle", "Segment", "PipeSegment",
            "CurtainSystemType", "TopographyLink",
        };

        /// <summary>Marca elementos como caducados en la caché del documento.</summary>
        public static void Marcar(Document doc, IEnumerable<ElementId> ids)
        {
            // Marks are ignored when there is no valid cache, because the next export rebuilds
            // everything anyway.
            lock (CerrojoCache)
            {
                if (!Caches.TryGetValue(ClaveDoc(doc), out var c) || !c.Valida) return;
                foreach (var id in ids) c.Sucios.Add(ModelExtensions.ElementIdToLong(id));
            }
        }

        /// <summary>
        /// Saved documents are keyed by full path; unsaved ones, whose PathName is empty, fall back
        /// to their title.
        /// </summary>
        private static string ClaveDoc(Document doc) => string.IsNullOrEmpty(doc.PathName) ? doc.Title : doc.PathName;

        public static PaqueteModelo Exportar(Document doc, string version, bool definiciones = true)
        {
            Cache cache;
            lock (CerrojoCache)
            {
                // Create the cache on first export, then decide under the lock whether it can
                // still be trusted. For example, on the 10th, 20th or 30th export Guardados % 10
                // is 0, so Valida becomes false.
                if (!Caches.TryGetValue(ClaveDoc(doc), out cache)) { cache = new Cache(); Caches[ClaveDoc(doc)] = cache; }
                cache.Guardados++;
                if (cache.Guardados % 10 == 0 || DateTime.Now - cache.Completa > TimeSpan.FromHours(2)) cache.Valida = false;
            }
            var paq = new PaqueteModelo { VersionOrigen = version, Titulo = doc.Title, Exportado = DateTime.Now };
            try
            {
                // Survey position of the internal origin in the active location; on failure the
                // error is logged and the package has no location.
                var pp = doc.ActiveProjectLocation.GetProjectPosition(XYZ.Zero);
                paq.Ubicacion = new UbicacionDto { Este = pp.EastWest, Norte = pp.NorthSouth, Elevacion = pp.Elevation, Angulo = pp.Angle };
            }
            catch (Exception ex) { ErrorLogger.LogException("MelmeBex", "PuenteExportador.Ubicacion", ex); }
            paq.InfoProyecto = PuenteLecturaParametros.Leer(doc.ProjectInformation);

            foreach (Material m in new FilteredElementCollector(doc).OfClass(typeof(Material)).Cast<Material>())
            {
                var md = new MaterialDto { Nombre = m.Name, Clase = m.MaterialClass,
                    Transparencia = m.Transparency, Brillo = m.Shininess, Suavidad = m.Smoothness,
                    Parametros = PuenteLecturaParametros.Leer(m) };
                if (m.Color != null && m.Color.IsValid) { md.R = m.Color.Red;
                    md.G = m.Color.Green; md.B = m.Color.Blue; }
                // The appearance reader also receives the package's Patrones collection, shared by
                // all materials.
                md.Apariencia = PuenteMateriales.Leer(doc, m, paq.Patrones);
                paq.Materiales.Add(md);
            }
            foreach (Level l in new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>())
            {
                // The level's type may be missing, so the type name, parameters and head family
                // are written only when it is found.
                var tipo = doc.GetElement(l.GetTypeId());
                paq.Niveles.Add(new NivelDto { Id = ModelExtensions.ElementIdToLong(l.Id), Nombre = l.Name, Elevacion = l.Elevation,
                    Parametros = PuenteLecturaParametros.Leer(l),
                    TipoNombre = tipo?.Name,
                    TipoParametros = tipo == null ? null : PuenteLecturaParametros.Leer(tipo),
                    Cabeza = PuenteCabezas.FamiliaDe(doc, tipo) });
            }
            foreach (Grid g in new FilteredElementCollector(doc).OfClass(typeof(Grid)).Cast<Grid>())
            {
                // Each grid is guarded on its own, so one failing grid is logged and the rest are
                // still exported.
                try
                {
                    var tipo = doc.GetElement(g.GetTypeId());
                    // The vertical extent is optional; ZMin and ZMax stay null when GetExtents
                    // returns null.
                    var ext = g.GetExtents();
                    paq.Ejes.Add(new EjeDto { Nombre = g.Name, Curva = PuenteGeometria.Curva(g.Curve),
                        TipoNombre = tipo?.Name,
                        TipoParametros = tipo == null ? null : PuenteLecturaParametros.Leer(tipo),
                        Cabeza = PuenteCabezas.FamiliaDe(doc, tipo),
                        Parametros = PuenteLecturaParametros.Leer(g),
                        ZMin = ext?.MinimumPoint.Z, ZMax = ext?.MaximumPoint.Z });
                }
                catch (Exception ex) { ErrorLogger.LogException("MelmeBex", "PuenteExportador.Eje", ex); }
            }
            // Phase names only, in the document's phase order.
            foreach (Phase f in doc.Phases) paq.Fases.Add(f.Name);
            try { paq.ParametrosProyecto = PuenteLecturaParametros.Vinculos(doc); }
            catch (Exception ex) { ErrorLogger.LogException("MelmeBex", "PuenteExportador.Vinculos", "[Puente] " + ex.Message, ex); }
            Unidades(doc, paq);

            // Types met during this export, keyed by type id; written into the package and the
            // cache at the end.
            var tipos = new Dictionary<long, TipoDto>();
            // Skipped-element counts per category name, reported as "name: count" strings.
            var omitidos = new Dictionary<string, int>();
            foreach (Element e in new FilteredElementCollector(doc).WhereElementIsNotElementType())
            {
                try
                {
                    var cat = e.Category;
                    if (cat == null || cat.CategoryType != CategoryType.Model) continue;
                    if (e.ViewSpecific) continue;                                  // anotaciones propias de una vista
                    var bic = CategoryExtensions.GetBuiltInCategory(cat);
                    // Model curves of these three categories are exported as lines here, before
                    // the CategoriasFuera check, which would otherwise drop them.
                    if (e is ModelCurve mc && (bic == BuiltInCategory.OST_Lines || bic == BuiltInCategory.OST_RoomSeparationLines
                        || bic == BuiltInCategory.OST_MEPSpaceSeparationLines)) { var lm = LineaModelo(mc, bic); if (lm != null) paq.Elementos.Add(lm); continue; }
                    if (CategoriasFuera.Contains(bic)) continue;
                    // Balusters with no host, no parent component and a family that is not in
                    // place are skipped.
                    if (bic == BuiltInCategory.OST_StairsRailingBaluster && e is FamilyInstance fiSw && fiSw.Host == null && fiSw.SuperComponent == null && fiSw.Symbol?.Family?.IsInPlace != true) continue;
                    // Datum, sketch, grouping and system elements are not exported as elements;
                    // only link instances are counted, under "Vínculos RVT".
                    if (e is Level || e is Grid || e is ReferencePlane || e is SketchPlane || e is Group || e is AssemblyInstance
                        || e is MEPSystem || e is RevitLinkInstance || e is Sketch || e is CurveElement
                        || e is SpatialElementTag) { if (e is RevitLinkInstance) Contar(omitidos, "Vínculos RVT"); continue; }

                    long idLong = ModelExtensions.ElementIdToLong(e.Id);
                    var tipoElemId = e.GetTypeId();
                    // A missing type id is stored as -1, which the reuse branch treats as "no
                    // type".
                    long tipoId = tipoElemId == null ? -1L : ModelExtensions.ElementIdToLong(tipoElemId);
                    ElementoDto dto = null;
                    // The cached entry is reused only if the cache is valid, neither the element
                    // nor its type is marked, and an entry exists for this id.
                    bool cacheVale = cache.Valida && !cache.Sucios.Contains(idLong) && !cache.Sucios.Contains(tipoId)
                        && cache.Elementos.TryGetValue(idLong, out dto);
                    // Rooms and spaces are always rebuilt, even with a valid cached entry.
                    if (cacheVale && dto.Clase != "Room" && dto.Clase != "Space")
                    {
                        paq.Elementos.Add(dto);
                        // A reused element still needs its type in this package: taken from the
                        // cache if there, otherwise rebuilt from the document.
                        if (dto.TipoId >= 0 && !tipos.ContainsKey(dto.TipoId))
                        {
                            if (cache.Tipos.TryGetValue(dto.TipoId, out var td)) tipos[dto.TipoId] = td;
                            else if (doc.GetElement(e.GetTypeId()) is ElementType et) tipos[dto.TipoId] = Tipo(et);
                        }
                        // Shared meshes are copied from the cache once per GeoId; several
                        // instances may point at the same hash.
                        if (dto.GeoId != null && !paq.Geometrias.ContainsKey(dto.GeoId) && cache.Geometrias.TryGetValue(dto.GeoId, out var gc)) paq.Geometrias[dto.GeoId] = gc;
                        continue;
                    }
                    var dt = Elemento(doc, e, tipos, paq.Geometrias);
                    // Elemento returns null for elements with nothing to send; they are counted as
                    // skipped unless their class is listed in NoElementos.
                    if (dt == null) { if (!NoEsElemento(e)) Contar(omitidos, cat.Name); continue; }
                    paq.Elementos.Add(dt);
                }
                catch (Exception ex)
                {
                    // A failing element is counted under its category, or "?", and logged; the
                    // loop goes on with the next element.
                    Contar(omitidos, e.Category?.Name ?? "?");
                    ErrorLogger.LogException("MelmeBex", "PuenteExportador.Elemento", $"[Puente] {e.Id}: {ex.Message}", ex);
                }
            }
            // Family definitions are read only when asked for and only while the document is not
            // modifiable.
            if (definiciones && !doc.IsModifiable)
            {
                // Families of exported instances that carry a shared GeoId, skipping in-place
                // families and keeping one family per id.
                var fams = (from fi in paq.Elementos.Where(x => x.GeoId != null)
                            select doc.GetElement(ElementIdConverter.ToElementId(fi.Id)) as FamilyInstance into fi
                            select fi?.Symbol?.Family into f where f != null && !f.IsInPlace
                            group f by f.Id into g select g.First()).ToList();
                try { PuenteLectorFamilias.Leer(doc, fams, paq.Definiciones); }
                catch (Exception ex) { ErrorLogger.LogException("MelmeBex", "PuenteExportador.Definiciones", "[Puente] " + ex.Message, ex); }
            }
            // Each later reader is wrapped on its own, so a failure in one is logged and leaves
            // the rest of the package intact.
            if (definiciones) { try { PuenteEnSitio.Leer(doc, paq); } catch (Exception ex) { ErrorLogger.LogException("MelmeBex", "PuenteExportador.EnSitio", "[Puente] " + ex.Message, ex); } }
            try { PuenteCabezas.Leer(doc, paq); } catch (Exception ex) { ErrorLogger.LogException("MelmeBex", "PuenteExportador.Cabezas", "[Puente] " + ex.Message, ex); }
            try { PuenteDocumentacion.Leer(doc, paq); } catch (Exception ex) { ErrorLogger.LogException("MelmeBex", "PuenteExportador.Documentacion", "[Puente] " + ex.Message, ex); }
            paq.Tipos = tipos.Values.ToList();
            paq.Omitidos = omitidos.Select(kv => $"{kv.Key}: {kv.Value}").ToList();

            // The cache is fully replaced with this export's results, so elements that no longer
            // exist drop out and the marks start empty.
            lock (CerrojoCache)
            {
                // Completa is moved only after a full rebuild, never after an export that reused
                // cached entries.
                var primeraVez = !cache.Valida;
                cache.Elementos.Clear();
                foreach (var dto in paq.Elementos) cache.Elementos[dto.Id] = dto;
                cache.Tipos.Clear();
                foreach (var kv in tipos) cache.Tipos[kv.Key] = kv.Value;
                cache.Geometrias.Clear();
                foreach (var kv in paq.Geometrias) cache.Geometrias[kv.Key] = kv.Value;
                cache.Sucios.Clear();
                cache.Valida = true;
                if (primeraVez) cache.Completa = DateTime.Now;
            }

            return paq;
        }

        /// <summary>
        /// Adds one to the count for key k, starting at 1 for a new key; for example, two misses in
        /// "Walls" give "Walls: 2".
        /// </summary>
        private static void Contar(Dictionary<string, int> d, string k) { d[k] = d.TryGetValue(k, out int n) ? n + 1 : 1; }

        /// <summary>Elementos Revit de las que no se envían nada — no cuentan como «no soportadas».</summary>
        private static bool NoEsElemento(Element e) => NoElementos.Contains(e.GetType().Name);

        /// <summary>
        /// Builds the export record for one element, adds its type to tipos and any shared mesh to
        /// geometrias, and returns null when the element has nothing to send.
        /// </summary>
        private static ElementoDto Elemento(Document doc, Element e, Dictionary<long, TipoDto> tipos, Dictionary<string, List<MallaDto>> geometrias)
        {
            var dto = new ElementoDto { Id = ModelExtensions.ElementIdToLong(e.Id), UniqueId = e.UniqueId,
                Categoria = e.Category.Name, CategoriaId = (int)CategoryExtensions.GetBuiltInCategory(e.Category),
                NivelId = e.LevelId == null ? -1L : ModelExtensions.ElementIdToLong(e.LevelId),
                Parametros = PuenteLecturaParametros.Leer(e) };
            var tid = e.GetTypeId();
            if (tid != null && tid != ElementId.InvalidElementId)
            {
                dto.TipoId = ModelExtensions.ElementIdToLong(tid);
                // A type is read once per export; later elements with the same type id reuse the
                // entry.
                if (!tipos.ContainsKey(dto.TipoId) && doc.GetElement(tid) is ElementType et) tipos[dto.TipoId] = Tipo(et);
            }
            // Bounding box in model coordinates (null view); the box fields stay unset if there is
            // none.
            var bb = e.get_BoundingBox(null);
            if (bb != null) { dto.CajaMin = PuenteGeometria.ToArray(bb.Min); dto.CajaMax = PuenteGeometria.ToArray(bb.Max); }

            var sis = PuenteSistemas.Leer(doc, e, dto);
            // When PuenteSistemas.Leer recognises the element, its class and full meshes are used
            // and the switch below is skipped.
            if (sis != null) { dto.Clase = sis; dto.Mallas = PuenteGeometria.Mallas(e); return dto; }

            switch (e)
            {
                case Room r:
                    dto.Clase = "Room";
                    if (r.Location is LocationPoint lp) dto.Punto = PuenteGeometria.ToArray(lp.Point);
                    return dto;
                case Space s:
                    dto.Clase = "Space";
                    // A space without a point location is dropped entirely, unlike a room.
                    if (s.Location is LocationPoint lp2) dto.Punto = PuenteGeometria.ToArray(lp2.Point); else return null;
                    return dto;
                case Autodesk.Revit.DB.Wall w:
                    dto.Clase = "Wall";
                    if (w.Location is LocationCurve lc) dto.Curva = PuenteGeometria.Curva(lc.Curve);
                    dto.Volteado = w.Flipped;
                    dto.DesfaseBase = w.get_Parameter(Autodesk.Revit.DB.BuiltInParameter.WALL_BASE_OFFSET)?.AsDouble() ?? 0;
                    // Falls back to 10 when the height parameter is missing, and the base offset
                    // falls back to 0.
                    dto.Altura = w.get_Parameter(Autodesk.Revit.DB.BuiltInParameter.WALL_USER_HEIGHT_PARAM)?.AsDouble() ?? 10;
                    // Walls that are not basic, or that belong to a stacked wall, become "Otro"
                    // and are kept only if meshes are found below.
                    if (w.WallType.Kind != WallKind.Basic || w.IsStackedWallMember) dto.Clase = "Otro"; // apilados/cortina se ignoran
                    break;
                case Floor fl:
                    dto.Clase = "Floor";
                    dto.Contornos = ContornosDe(doc, fl);
                    break;
                case Ceiling ce:
                    dto.Clase = "Ceiling";
                    dto.Contornos = ContornosDe(doc, ce);
                    break;
                // Pipes and ducts also record the name of their system type element; NombreDe
                // gives null when it cannot be resolved.
                case Pipe p: dto.Clase = "Pipe"; CurvaMep(p, dto); dto.Sistema = NombreDe(doc, p.get_Parameter(Autodesk.Revit.DB.BuiltInParameter.RBS_PIPING_SYSTEM_TYPE_PARAM)); break;
                case Duct du: dto.Clase = "Duct"; CurvaMep(du, dto); dto.Sistema = NombreDe(doc, du.get_Parameter(Autodesk.Revit.DB.BuiltInParameter.RBS_DUCT_SYSTEM_TYPE_PARAM)); break;
                case CableTray ct: dto.Clase = "CableTray"; CurvaMep(ct, dto); break;
                case Conduit cd: dto.Clase = "Conduit"; CurvaMep(cd, dto); break;
                case FamilyInstance fi:
                    dto.Clase = "FamilyInstance";
                    dto.EnSitio = fi.Symbol?.Family?.IsInPlace == true;
                    dto.Estructural = (int)fi.StructuralType;
                    dto.GiroMano = fi.HandFlipped; dto.GiroCara = fi.FacingFlipped;
                    if (fi.Host != null) dto.AnfitrionId = ModelExtensions.ElementIdToLong(fi.Host.Id);
                    if (fi.SuperComponent != null) dto.PadreId = ModelExtensions.ElementIdToLong(fi.SuperComponent.Id);
                    // Curtain panels and mullions become "Otro", and their parent id is set to the
                    // host, replacing any SuperComponent value.
                    if (fi is Autodesk.Revit.DB.Panel || fi is Autodesk.Revit.DB.Mullion) { dto.Clase = "Otro"; if (fi.Host != null) dto.PadreId = ModelExtensions.ElementIdToLong(fi.Host.Id); }
                    if (fi.Location is LocationPoint flp) { dto.Punto = PuenteGeometria.ToArray(flp.Point); dto.Rotacion = flp.Rotation; }
                    else if (fi.Location is LocationCurve flc) dto.Curva = PuenteGeometria.Curva(flc.Curve);
                    break;
                default: dto.Clase = "Otro"; break;
            }
            // Family instances with local geometry store their mesh once under its hash plus a
            // per-instance transform; a negative determinant of the total transform marks a
            // mirrored instance.
            if (e is FamilyInstance fam && PuenteGeometria.Local(fam) is var loc && loc != null)
            {
                var (m, t) = loc.Value;
                var huella = PuenteGeometria.Huella(m);
                if (!geometrias.ContainsKey(huella)) geometrias[huella] = m;
                dto.GeoId = huella; dto.Transformacion = t;
                dto.Espejada = fam.GetTotalTransform().Determinant < 0;
            }
            else dto.Mallas = PuenteGeometria.Mallas(e);
            // Rebar without meshes or shared geometry falls back to its bar geometry.
            if (dto.Mallas == null && dto.GeoId == null && e is Rebar rb) dto.Mallas = PuenteGeometria.Armadura(rb);
            // An "Otro" element with no geometry of any kind is not exported.
            if (dto.Mallas == null && dto.GeoId == null && dto.Clase == "Otro") return null;
            return dto;
        }

        /// <summary>Líneas de boceto sueltas — líneas de modelo y separadores (las de detalle son de vista, se omiten).</summary>
        private static ElementoDto LineaModelo(ModelCurve mc, BuiltInCategory bic)
        {
            // Lines without a geometry curve or a sketch plane give null and are simply not added.
            if (mc.GeometryCurve == null || mc.SketchPlane == null) return null;
            var p = mc.SketchPlane.GetPlane();
            // The sketch plane's origin and axes are stored with the curve, and the class name
            // tells model lines, room separators and space separators apart.
            var dto = new ElementoDto { Id = ModelExtensions.ElementIdToLong(mc.Id), UniqueId = mc.UniqueId,
                Clase = bic == BuiltInCategory.OST_RoomSeparationLines ? "RoomSep" : bic == BuiltInCategory.OST_MEPSpaceSeparationLines ? "SpaceSep" : "ModelLine",
                Categoria = mc.Category?.Name ?? "", CategoriaId = (int)bic,
                NivelId = mc.LevelId == null ? -1L : ModelExtensions.ElementIdToLong(mc.LevelId),
                Curva = PuenteGeometria.Curva(mc.GeometryCurve), PlanoOrigen = PuenteGeometria.ToArray(p.Origin), PlanoX = PuenteGeometria.ToArray(p.XVec), PlanoY = PuenteGeometria.ToArray(p.YVec),
                Estilo = mc.LineStyle?.Name, Parametros = PuenteLecturaParametros.Leer(mc) };
            return dto;
        }

        /// <summary>
        /// Stores the document's unit and precision for length, area, volume, angle and slope; a
        /// failure is logged and may leave the list part-filled.
        /// </summary>
        private static void Unidades(Document doc, PaqueteModelo paq)
        {
            try
            {
                var u = doc.GetUnits();
                foreach (var spec in new ForgeTypeId[] { SpecTypeId.Length, SpecTypeId.Area, SpecTypeId.Volume, SpecTypeId.Angle, SpecTypeId.Slope })
                {
                    var fo = u.GetFormatOptions(spec);
                    paq.Unidades.Add(new UnidadDto { Especificacion = spec.TypeId, Unidad = fo.GetUnitTypeId().TypeId, Precision = fo.Accuracy });
                }
            }
            catch (Exception ex) { ErrorLogger.LogException("MelmeBex", "PuenteExportador.Unidades", ex); }
        }

        /// <summary>
        /// Each size is read in its own try, so a property that throws for this element's shape
        /// records 0 and the other sizes are kept.
        /// </summary>
        private static void CurvaMep(MEPCurve c, ElementoDto dto)
        {
            if (c.Location is LocationCurve lc) dto.Curva = PuenteGeometria.Curva(lc.Curve);
            try { dto.Diametro = c.Diameter; } catch { dto.Diametro = 0; }
            try { dto.Ancho = c.Width; } catch { dto.Ancho = 0; }
            try { dto.Alto = c.Height; } catch { dto.Alto = 0; }
        }

        /// <summary>
        /// Resolves an element-id parameter to the referenced element's name; a missing parameter,
        /// an invalid id or a missing element gives null.
        /// </summary>
        private static string NombreDe(Document doc, Parameter p)
        {
            var id = p?.AsElementId();
            if (id == null || id == ElementId.InvalidElementId) return null;
            return doc.GetElement(id)?.Name;
        }

        /// <summary>Contornos del boceto de un suelo o techo, del lazo más grande al más pequeño. Sin boceto devuelve null.</summary>
        internal static List<List<CurvaDto>> ContornosDe(Document doc, Element host)
        {
            // Takes the first sketch that depends on the host as its boundary.
            var boceto = host.GetDependentElements(new ElementClassFilter(typeof(Sketch)))
                .Select(doc.GetElement).OfType<Sketch>().FirstOrDefault();
            if (boceto == null) return null;
            var lazos = new List<(double area, List<CurvaDto> curvas)>();
            foreach (CurveArray lazo in boceto.Profile)
            {
                var curvas = new List<CurvaDto>();
                // Each loop's size is taken from the XY bounding box of its tessellated points;
                // for example, a loop spanning 0 to 10 in X and 0 to 5 in Y scores 50.
                double x0 = double.MaxValue, y0 = double.MaxValue, x1 = double.MinValue, y1 = double.MinValue;
                foreach (Curve c in lazo)
                {
                    curvas.Add(PuenteGeometria.Curva(c));
                    foreach (var p in c.Tessellate()) { x0 = Math.Min(x0, p.X); y0 = Math.Min(y0, p.Y); x1 = Math.Max(x1, p.X); y1 = Math.Max(y1, p.Y); }
                }
                // Loops with no curves are left out; if none remain, the method returns null.
                if (curvas.Count > 0) lazos.Add(((x1 - x0) * (y1 - y0), curvas));
            }
            // El contorno más grande va primero.
            return lazos.Count == 0 ? null : lazos.OrderByDescending(b => b.area).Select(b => b.curvas).ToList();
        }

        /// <summary>
        /// Builds a type record with category, runtime class, family name, name and parameters,
        /// plus layers for layered types.
        /// </summary>
        private static TipoDto Tipo(ElementType et)
        {
            var t = new TipoDto { Id = ModelExtensions.ElementIdToLong(et.Id), Categoria = et.Category?.Name ?? "",
                CategoriaId = et.Category != null ? (int)CategoryExtensions.GetBuiltInCategory(et.Category) : 0,
                Clase = et.GetType().Name, Familia = et.FamilyName ?? "", Nombre = et.Name,
                Parametros = PuenteLecturaParametros.Leer(et) };
            if (et is WallType wt) t.TipoMuro = wt.Kind.ToString();
            // Only wall, floor, ceiling and roof types give a compound structure; other types get
            // no layers.
            var cs = et is WallType w ? w.GetCompoundStructure() : et is FloorType f ? f.GetCompoundStructure()
                : et is CeilingType c ? c.GetCompoundStructure() : et is RoofType rt ? rt.GetCompoundStructure() : null;
            if (cs != null)
            {
                // Layers keep the structure's order, with width and function; an invalid material
                // id gives a null material name.
                t.Capas = cs.GetLayers().Select(l => new CapaDto
                {
                    Funcion = l.Function.ToString(),
                    Espesor = l.Width,
                    Material = l.MaterialId != ElementId.InvalidElementId ? et.Document.GetElement(l.MaterialId)?.Name : null,
                }).ToList();
                // Shell layer counts tell which of the listed layers lie on the exterior and
                // interior sides.
                t.CapasExteriores = cs.GetNumberOfShellLayers(ShellLayerType.Exterior);
                t.CapasInteriores = cs.GetNumberOfShellLayers(ShellLayerType.Interior);
            }
            return t;
        }
    }
}

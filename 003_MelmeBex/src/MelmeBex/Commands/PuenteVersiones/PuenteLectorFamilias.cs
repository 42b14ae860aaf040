/*
 * Turns each editable family that is not in-place into a FamiliaDefDto. It opens the family
 * document, reads parameters, per-type values, subcategories, reference planes, forms and
 * dimensions, then closes the document without saving. Leer is the entry point: it raises
 * Silenciando while it runs, skips families already in the destination, and reuses a static cache
 * keyed by document and family UniqueId unless Invalidar has marked that key. The cache and the
 * set of marked keys are shared across calls and guarded by one lock, while the family reads
 * themselves run outside it. A failure in one value, form or dimension is logged and skipped; the
 * rest of the family is still read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.BrickEdges;
using Autodesk.Revit.DB;
using Diagnostics2;

namespace MelmeBex.Commands.PuenteVersiones
{
    // Lee la definición completa de cada familia (parámetros, tipos, formas y
    // referencias).
    internal static class PuenteLectorFamilias
    {
        /// <summary>
        /// Definitions read so far, keyed by Clave. Entries persist across calls and documents;
        /// nothing here removes them, a fresh read only overwrites them.
        /// </summary>
        private static readonly Dictionary<string, FamiliaDefDto> Cache = new Dictionary<string, FamiliaDefDto>();
        /// <summary>
        /// Keys marked by Invalidar. A marked key bypasses the cache, and the mark is cleared only
        /// when a fresh definition is stored, so a failed read leaves it marked.
        /// </summary>
        private static readonly HashSet<string> Cambiadas = new HashSet<string>();
        /// <summary>
        /// Single lock guarding both Cache and Cambiadas.
        /// </summary>
        private static readonly object Cerrojo = new object();

        /// <summary>
        /// True only while Leer runs; the finally in Leer resets it even when reading throws.
        /// </summary>
        public static bool Silenciando { get; private set; }

        private static string Clave(Document doc, Family f)
        {
            // Uses the title only when PathName is null or empty. Pairing it with the UniqueId, as in
            // "path|uid", gives the same family in two documents separate cache entries.
            return (string.IsNullOrEmpty(doc.PathName) ? doc.Title : doc.PathName) + "|" + f.UniqueId;
        }

        /// <summary>
        /// Tras tocar una familia, da de baja su entrada antigua para que la
        /// siguiente lectura la vuelva a abrir.
        /// </summary>
        public static void Invalidar(Document doc, Family f)
        {
            // Only marks the key; the old cache entry stays until the next successful read
            // replaces it.
            lock (Cerrojo) Cambiadas.Add(Clave(doc, f));
        }

        /// <summary>
        /// Fills destino, keyed by family name, for every family not yet present, drawing on the
        /// cache where it can.
        /// </summary>
        public static void Leer(Document doc, IEnumerable<Family> familias, Dictionary<string, FamiliaDefDto> destino)
        {
            Silenciando = true;
            try
            {
                LeerTodas(doc, familias, destino);
            }
            finally
            {
                Silenciando = false;
            }
        }

        /// <summary>
        /// Lee las familias que aún no están en destino, reutilizando la caché
        /// de las que no han cambiado.
        /// </summary>
        private static void LeerTodas(Document doc, IEnumerable<Family> familias, Dictionary<string, FamiliaDefDto> destino)
        {
            foreach (var f in familias)
            {
                // Destination is keyed by name, so an entry already there wins. A later family
                // with the same name is skipped without being read.
                if (destino.ContainsKey(f.Name)) continue;
                var clave = Clave(doc, f);
                FamiliaDefDto def;
                lock (Cerrojo)
                {
                    // A cache hit counts only when the key is not marked as changed.
                    if (!Cambiadas.Contains(clave) && Cache.TryGetValue(clave, out def))
                    {
                        destino[f.Name] = def;
                        continue;
                    }
                }
                // The slow read happens outside the lock; the lock protects only the two shared
                // collections.
                def = LeerUna(doc, f);
                // Null means in-place, not editable or failed. Nothing is cached then, so such a
                // family is tried again on every call.
                if (def == null) continue;
                lock (Cerrojo)
                {
                    Cache[clave] = def;
                    Cambiadas.Remove(clave);
                }
                destino[f.Name] = def;
            }
        }

        private static FamiliaDefDto LeerUna(Document doc, Family f)
        {
            // In-place and non-editable families are not opened; they yield null.
            if (f.IsInPlace || !f.IsEditable) return null;
            Document fdoc = null;
            try
            {
                // Opens a separate family document, which the finally below always closes.
                fdoc = doc.EditFamily(f);
                return Definicion(fdoc, f);
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException("MelmeBex", "PuenteLectorFamilias", "[Puente] " + f.Name + ": " + ex.Message, ex);
                return null;
            }
            finally
            {
                // Closes without saving. A close error is logged so it cannot replace the value
                // already being returned.
                try { fdoc?.Close(false); } catch (Exception ex) { ErrorLogger.LogException("MelmeBex", "PuenteLectorFamilias.Cerrar", ex); }
            }
        }

        /// <summary>
        /// Vuelca la definición completa de una familia abierta: parámetros,
        /// valores por tipo y geometría paramétrica.
        /// </summary>
        private static FamiliaDefDto Definicion(Document fdoc, Family enProyecto)
        {
            var fam = fdoc.OwnerFamily;
            // Category falls back to generic model when the family has none. The two flag
            // parameters default to 0 when absent.
            var def = new FamiliaDefDto
            {
                Nombre = enProyecto.Name,
                CategoriaId = fam.FamilyCategory != null ? (int)CategoryExtensions.GetBuiltInCategory(fam.FamilyCategory) : (int)BuiltInCategory.OST_GenericModel,
                Colocacion = enProyecto.FamilyPlacementType.ToString(),
                BasadaEnPlano = fam.get_Parameter((BuiltInParameter)(-1012833))?.AsInteger() ?? 0,
                SiempreVertical = fam.get_Parameter((BuiltInParameter)(-1012808))?.AsInteger() ?? 0
            };
            // Connectors and the part type are optional: a failure is logged and the rest of the
            // definition is still read. TipoPieza is -1 when its parameter is absent.
            try
            {
                def.Conectores = PuenteConectores.Leer(fdoc);
                def.TipoPieza = fam.get_Parameter((BuiltInParameter)(-1114206))?.AsInteger() ?? -1;
            }
            catch (Exception ex) { ErrorLogger.LogException("MelmeBex", "PuenteLectorFamilias.Conectores", ex); }

            var fm = fdoc.FamilyManager;

            // Materialised once because the same list is walked again for every type below.
            var parametros = fm.Parameters.Cast<FamilyParameter>().ToList();
            foreach (var fp in parametros)
            {
                // Storage maps Double to D, Integer to I, ElementId to E, and any other storage
                // type, including String, to S.
                var p = new FamParamDto
                {
                    ParamName = fp.Definition.Name,
                    Ejemplar = fp.IsInstance,
                    Formula = string.IsNullOrEmpty(fp.Formula) ? null : fp.Formula,
                    StorageType = fp.StorageType == StorageType.Double ? "D" : fp.StorageType == StorageType.Integer ? "I" : fp.StorageType == StorageType.ElementId ? "E" : "S",
                    Specification = PuenteLecturaParametros.EspecificacionDe(fp.Definition)
                };
                var d = fp.Definition as InternalDefinition;
                // Built-in parameters also record their numeric id in B.
                if (d != null && d.BuiltInParameter != BuiltInParameter.INVALID)
                    p.B = (int)d.BuiltInParameter;
                // Only shared parameters carry their GUID, stored in Group.
                if (fp.IsShared) p.Group = fp.GUID.ToString();
                def.Parametros.Add(p);
            }

            // One record per family type, holding only the values that type actually has.
            foreach (FamilyType t in fm.Types)
            {
                var ft = new FamTipoDto { Nombre = t.Name };
                foreach (var fp in parametros)
                {
                    try
                    {
                        // A parameter without a value for this type is left out of Valores
                        // entirely.
                        if (!t.HasValue(fp)) continue;
                        var pv = new ParamDto { Name = fp.Definition.Name };
                        switch (fp.StorageType)
                        {
                            case StorageType.Double:
                                pv.StorageCode = "D"; pv.DoubleValue = t.AsDouble(fp); break;
                            case StorageType.Integer:
                                pv.StorageCode = "I"; pv.IntegerValue = t.AsInteger(fp); break;
                            case StorageType.String:
                                pv.StorageCode = "S"; pv.Txt = t.AsString(fp); break;
                            case StorageType.ElementId:
                                pv.StorageCode = "E";
                                var ea = t.AsElementId(fp);
                                var ae = ea != null && ea != ElementId.InvalidElementId ? fdoc.GetElement(ea) : null;
                                // An id value is kept only when it resolves to an element. It is
                                // stored by name and category key, since element ids belong to a
                                // single document; an unresolved id skips the parameter through
                                // the loop's continue.
                                if (ae == null) continue;
                                pv.Ref = ae.Name;
                                pv.RefCat = PuenteLecturaParametros.ClaveCategoria(ae);
                                break;
                        }
                        // Values are keyed by ClaveParametro rather than by the name in pv.Name.
                        // Built-in parameters therefore match by id and the others by name.
                        var clave = ClaveParametro(fp);
                        ft.Valores[clave] = pv;
                    }
                    catch (Exception ex) { ErrorLogger.LogException("MelmeBex", "PuenteLectorFamilias.Valor", ex); }
                }
                def.Tipos.Add(ft);
            }

            // Only subcategory names are kept.
            if (fam.FamilyCategory != null)
                foreach (Category c in fam.FamilyCategory.SubCategories) def.Subcategorias.Add(c.Name);

            // Planes are collected before dimensions because the dimension pass accepts only
            // references to planes already in def.Planos.
            foreach (ReferencePlane r in new FilteredElementCollector(fdoc).OfClass(typeof(ReferencePlane)).Cast<ReferencePlane>())
            {
                def.Planos.Add(new PlanoRefDto { Id = r.UniqueId, Nombre = r.Name, Burbuja = PuenteGeometria.ToArray(r.BubbleEnd), Libre = PuenteGeometria.ToArray(r.FreeEnd), Normal = PuenteGeometria.ToArray(r.Normal), Parametros = PuenteLecturaParametros.Leer(r) });
            }

            // Fine detail so the meshes take the fullest geometry the family offers.
            var opt = new Options { DetailLevel = ViewDetailLevel.Fine };

            foreach (var e in new FilteredElementCollector(fdoc).WhereElementIsNotElementType())
            {
                if (e is GenericForm gf)
                {
                    bool usada = false;
                    try
                    {
                        // Forms the document reports as not deletable are skipped. If the check
                        // throws, usada stays false and the form is kept.
                        usada = !DocumentValidation.CanDeleteElement(fdoc, gf.Id);
                    }
                    catch (Exception ex) { ErrorLogger.LogException("MelmeBex", "PuenteLectorFamilias.Anfitrion", ex); }
                    if (usada)
                    {
                        continue;
                    }
                    // Forma turns the form into a parametric record, or into meshes when it cannot
                    // be described.
                    def.Formas.Add(Forma(fdoc, fm, gf, opt, def));
                }
                else if (e is FamilyInstance || e is DirectShape || e is ImportInstance)
                {
                    if (e.ViewSpecific) continue;                        // vistas
                    if (e is FamilyInstance fi_ &&                       // anidadas
                        fi_.Symbol?.Family?.get_Parameter((BuiltInParameter)(-1012834))?.AsInteger() == 1) continue;
                    // An element whose visibility parameter is off and not driven by a family
                    // parameter is dropped. When the parameter is driven, the link is kept in
                    // Asociaciones under the same id.
                    var vp = e.get_Parameter((BuiltInParameter)(-1006205));
                    FamilyParameter vpf = null;
                    try { if (vp != null) vpf = fm.GetAssociatedFamilyParameter(vp); } catch (Exception ex) { ErrorLogger.LogException("MelmeBex", "PuenteLectorFamilias.VisibleAnidada", ex); }
                    if (vp != null && vp.AsInteger() == 0 && vpf == null) continue;
                    // These elements travel only as meshes; null geometry drops the element.
                    var geo = PuenteGeometria.MallasDe(fdoc, e.get_Geometry(opt));
                    if (geo == null) continue;
                    var fmDef = new FormaDto { Id = e.UniqueId, Tipo = "Static", Mallas = geo };
                    if (vpf != null) fmDef.Asociaciones[-1006205] = vpf.Definition.Name;
                    def.Formas.Add(fmDef);
                    // A warning names the kind of element that was flattened to meshes.
                    def.Avisos.Add(e is FamilyInstance ? "familia anidada" : e.GetType().Name);
                }
            }

            // cotas entre planos de referencia
            var planosLst = new HashSet<string>(def.Planos.Select(p => p.Id));
            // A dimension is kept only when every reference is a collected plane and there are at
            // least two of them. Any other dimension is skipped, with a warning if it carries a
            // label, since that label's link is lost.
            foreach (var d in new FilteredElementCollector(fdoc).OfClass(typeof(Dimension)).Cast<Dimension>())
            {
                try
                {
                    // Spot dimensions, and dimensions without a view, are skipped; the view
                    // supplies VistaDir.
                    if (d is SpotDimension || d.View == null) continue;
                    var ids = new List<string>();
                    var okj = true;
                    foreach (Reference rf in d.References)
                    {
                        var e = fdoc.GetElement(rf.ElementId) as ReferencePlane;
                        if (e != null && planosLst.Contains(e.UniqueId)) ids.Add(e.UniqueId); else { okj = false; break; }
                    }
                    if (!okj || ids.Count < 2)
                    {
                        if (d.FamilyLabel != null) def.Avisos.Add("cota con etiqueta sobre geometría");
                        continue;
                    }
                    // Only dimensions drawn along a straight line are kept; any other curve drops
                    // the dimension.
                    var l = d.Curve as Line;
                    if (l == null) continue;
                    // Origin falls back to the line's own origin when the dimension has none.
                    var cd = new CotaDto { Planos = ids, Origen = PuenteGeometria.ToArray(d.Origin ?? l.Origin), Direccion = PuenteGeometria.ToArray(l.Direction), VistaDir = PuenteGeometria.ToArray(d.View.ViewDirection), Etiqueta = d.FamilyLabel?.Definition.Name };
                    // Lock state and equality are read in separate tries, so a failure in one
                    // still keeps the other and the dimension.
                    try { cd.Bloqueada = d.IsLocked; } catch (Exception ex) { ErrorLogger.LogException("MelmeBex", "PuenteLectorFamilias.Bloqueo", ex); }
                    // True only for a multi-segment dimension set to equal. For example, three
                    // planes give two segments, and with equality on this is true.
                    try { cd.Iguales = d.NumberOfSegments > 1 && d.AreSegmentsEqual; } catch (Exception ex) { ErrorLogger.LogException("MelmeBex", "PuenteLectorFamilias.Iguales", ex); }
                    def.Cotas.Add(cd);
                }
                catch (Exception ex) { ErrorLogger.LogException("MelmeBex", "PuenteLectorFamilias.Cota", ex); }
            }

            return def;
        }

        /// <summary>Clave estable de un parámetro de familia: su id de sistema o su nombre.</summary>
        public static string ClaveParametro(FamilyParameter fp)
        {
            // A built-in parameter gives "b:" followed by its numeric id; a user parameter gives
            // its plain name. The prefix sets id keys apart from names.
            var d = fp.Definition as InternalDefinition;
            return d != null && d.BuiltInParameter != BuiltInParameter.INVALID
                ? "b:" + (int)d.BuiltInParameter
                : fp.Definition.Name;
        }

        /// <summary>
        /// Records a form's parametric recipe when its kind is supported, plus subcategory,
        /// material, visibility and parameter links. Anything it cannot describe is stored as
        /// meshes.
        /// </summary>
        private static FormaDto Forma(Document fdoc, FamilyManager fm, GenericForm gf, Options opt, FamiliaDefDto def)
        {
            // Solido separates solid forms from voids; it also decides below whether a fallback
            // mesh is stored.
            var f = new FormaDto { Id = gf.UniqueId, Solido = gf.IsSolid };
            try
            {
                switch (gf)
                {
                    case Extrusion ex:
                        f.Tipo = "Extrusion";
                        Plano(f, ex.Sketch.SketchPlane);
                        f.Perfil = Perfil(ex.Sketch.Profile);
                        f.Inicio = ex.StartOffset; f.Fin = ex.EndOffset; break;
                    case Blend bl:
                        f.Tipo = "Blend";
                        Plano(f, bl.BottomSketch.SketchPlane);
                        f.Perfil = Perfil(bl.BottomSketch.Profile);
                        f.PerfilSuperior = Perfil(bl.TopSketch.Profile);
                        f.Inicio = bl.BottomOffset; f.Fin = bl.TopOffset; break;
                    case Revolution rv:
                        f.Tipo = "Revolution";
                        Plano(f, rv.Sketch.SketchPlane);
                        f.Perfil = Perfil(rv.Sketch.Profile);
                        var eje = rv.Axis?.GeometryCurve;
                        f.Eje = eje != null ? PuenteGeometria.Curva(eje) : null;
                        f.Inicio = rv.StartAngle; f.Fin = rv.EndAngle; break;
                    // Only sketched sweeps with a path sketch, no profile family and no 3D path
                    // are read parametrically; other sweeps fall to the Static default.
                    case Sweep sw when sw.ProfileSketch != null && sw.PathSketch != null && sw.ProfileSymbol == null && sw.Path3d == null:
                        f.Tipo = "Sweep";
                        Plano(f, sw.ProfileSketch.SketchPlane);
                        f.Perfil = Perfil(sw.ProfileSketch.Profile);
                        // The path sketch's loops are flattened into one ordered list of curves.
                        f.Camino = Perfil(sw.PathSketch.Profile).SelectMany(l => l).ToList();
                        // The path plane is stored separately because it can differ from the
                        // profile's sketch plane.
                        var cplano = sw.PathSketch.SketchPlane.GetPlane();
                        f.CaminoOrigen = PuenteGeometria.ToArray(cplano.Origin);
                        f.CaminoX = PuenteGeometria.ToArray(cplano.XVec);
                        f.CaminoY = PuenteGeometria.ToArray(cplano.YVec);
                        break;
                    // Unsupported form kinds become Static, and a warning names their type.
                    default: f.Tipo = "Static"; def.Avisos.Add(gf.GetType().Name); break;
                }
            }
            catch (Exception ex) { ErrorLogger.LogException("MelmeBex", "PuenteLectorFamilias.Forma", ex); f.Tipo = "Static"; }

            // Static forms carry meshes as their content. Parametric solids also get meshes in
            // Respaldo, while parametric voids get none.
            if (f.Tipo == "Static") f.Mallas = PuenteGeometria.MallasDe(fdoc, gf.get_Geometry(opt));
            else if (gf.IsSolid)
            {
                try { f.Respaldo = PuenteGeometria.MallasDe(fdoc, gf.get_Geometry(opt)); } catch (Exception ex) { ErrorLogger.LogException("MelmeBex", "PuenteLectorFamilias.Respaldo", ex); }
            }

            f.Subcategoria = gf.Subcategory?.Name;

            var mat = gf.get_Parameter((BuiltInParameter)(-1002107))?.AsElementId();
            // Material is kept by name, and only when the id resolves to an element.
            if (mat != null && mat != ElementId.InvalidElementId) f.Material = fdoc.GetElement(mat)?.Name;

            try
            {
                var v = gf.GetVisibility();
                // Flags are stored by position, so this order is part of the record's layout.
                f.Visibilidad = new[] { v.IsShownInCoarse, v.IsShownInMedium, v.IsShownInFine,
                                        v.IsShownInTopBottom, v.IsShownInFrontBack, v.IsShownInLeftRight, v.IsShownOnlyWhenCut };
            }
            catch (Exception ex) { ErrorLogger.LogException("MelmeBex", "PuenteLectorFamilias.Visibilidad", ex); }

            foreach (Parameter param in gf.Parameters)
            {
                try
                {
                    // Only built-in parameters linked to a family parameter are recorded, mapping
                    // the numeric id to the family parameter's name.
                    if (!(param.Definition is InternalDefinition d) || d.BuiltInParameter == BuiltInParameter.INVALID) continue;
                    var fp = fm.GetAssociatedFamilyParameter(param);
                    if (fp != null) f.Asociaciones[(int)d.BuiltInParameter] = fp.Definition.Name;
                }
                catch (Exception ex) { ErrorLogger.LogException("MelmeBex", "PuenteLectorFamilias.Asociacion", ex); }
            }
            return f;
        }

        private static void Plano(FormaDto f, SketchPlane sp)
        {
            // Stores the origin and the two in-plane axes; the plane's normal follows from X and
            // Y.
            var p = sp.GetPlane();
            f.PlanoOrigen = PuenteGeometria.ToArray(p.Origin);
            f.PlanoX = PuenteGeometria.ToArray(p.XVec);
            f.PlanoY = PuenteGeometria.ToArray(p.YVec);
        }

        private static List<List<CurvaDto>> Perfil(CurveArrArray perfil)
        {
            // One inner list per sketch loop, in the profile's loop order; an empty profile gives
            // an empty list.
            var res = new List<List<CurvaDto>>();
            foreach (CurveArray ca in perfil)
            {
                var loop = new List<CurvaDto>();
                foreach (Curve c in ca) loop.Add(PuenteGeometria.Curva(c));
                res.Add(loop);
            }
            return res;
        }
    }
}

/*
 * Turns the package's materials, levels, grids and host elements into project elements, and keeps
 * dictionaries that map source ids and names to the ids of the elements it creates or reuses.
 * Material() and Nivel() only find what Materiales and Niveles have already stored, and AbrirHueco
 * only finds walls that are already recorded in _creados. Project types are resolved once and
 * cached in _tiposResueltos and _tiposDatum, so later elements with the same source type reuse one
 * project type. Each risky edit runs inside a SubTransaction or a try block, so a single failure
 * is logged or added to result.Detalle without stopping the rest of the import.
 */
namespace MelmeBex.Commands.PuenteVersiones;

using System;
using System.Collections.Generic;
using System.Linq;
using Annotations;
using Autodesk.Revit.DB;
using Diagnostics2;

internal sealed partial class PuenteImportador
{
    /// <summary>
    /// Cuts a rectangular opening in a wall that was already created, using the element's
    /// bounding-box corners; only door and window elements whose host maps to a Wall get one.
    /// </summary>
    private void AbrirHueco(ElementoDto e)
    {
        // A negative AnfitrionId means the element has no host.
        if (e.AnfitrionId < 0 || e.CajaMin == null || e.CajaMax == null) return;
        if (e.CategoriaId != (int)BuiltInCategory.OST_Doors
            && e.CategoriaId != (int)BuiltInCategory.OST_Windows) return;   // solo vano
        // Hosts listed in _comoForma are skipped, as are hosts that have no created element.
        if (!_creados.TryGetValue(e.AnfitrionId, out var wid) || _comoForma.Contains(e.AnfitrionId)) return;
        if (_doc.GetElement(wid) is not Wall wall) return;
        // A failed NewOpening rolls back only this opening, not the enclosing work.
        using var st = new SubTransaction(_doc);
        st.Start();
        try
        {
            _doc.Create.NewOpening(wall,
                PuenteGeometria.ToXyz(e.CajaMin, null), PuenteGeometria.ToXyz(e.CajaMax, null));
            st.Commit();
        }
        catch (Exception ex)
        {
            st.RollBack();
            ErrorLogger.LogException("MelmeBex", "Puente.Hueco", ex);
        }
    }

    /// <summary>
    /// A category that DirectShape rejects falls back to OST_GenericModel, so a DirectShape can
    /// still be made.
    /// </summary>
    private int CategoriaForma(int categoriaId) =>
        DirectShape.IsValidCategoryId(new ElementId((BuiltInCategory)categoriaId), _doc)
            ? categoriaId : (int)BuiltInCategory.OST_GenericModel;

    /// <summary>
    /// With Familia "Basic Wall" and Nombre "200" this gives "Basic Wall - 200"; an empty family
    /// gives just "200", and an unknown TipoId gives the element's category text.
    /// </summary>
    private string NombreTipo(ElementoDto e)
    {
        if (_tipos.TryGetValue(e.TipoId, out var t))
            return string.IsNullOrEmpty(t.Familia) ? t.Nombre : t.Familia + " - " + t.Nombre;
        return e.Categoria;
    }

    /// <summary>
    /// Indexes every existing material by name, then tries each package material by its raw name,
    /// then by its cleaned name, and creates a new material only when both lookups miss.
    /// </summary>
    private void Materiales()
    {
        foreach (Autodesk.Revit.DB.Element me in new FilteredElementCollector(_doc).OfClass(typeof(Material)))
            _materiales[me.Name] = me.Id;
        foreach (var m in package.Materiales)
        {
            try
            {
                if (!_materiales.TryGetValue(m.Nombre, out var id))
                {
                    string limpio = Nombres.Limpio(m.Nombre);
                    if (!_materiales.TryGetValue(limpio, out id))
                    {
                        id = Autodesk.Revit.DB.Material.Create(_doc, limpio);
                        result.Materiales++;
                    }
                    // Both name forms point to the same id, so Material() finds it whichever form
                    // a layer uses.
                    _materiales[m.Nombre] = id;
                    _materiales[limpio] = id;
                }
                // Colour, transparency, appearance and parameters are overwritten on matched
                // existing materials as well as on new ones.
                if (_doc.GetElement(id) is Autodesk.Revit.DB.Material me)
                {
                    me.Color = new Color(m.R, m.G, m.B);
                    me.Transparency = m.Transparencia;
                    me.Shininess = m.Brillo;
                    me.Smoothness = m.Suavidad;
                    if (!string.IsNullOrEmpty(m.Clase)) me.MaterialClass = m.Clase;
                    if (m.Apariencia != null)
                        PuenteMateriales.Escribir(_doc, _app, me, m.Apariencia, package.Patrones,
                            new Color(m.R, m.G, m.B), m.Transparencia);
                    _param.Aplicar(me, m.Parametros, "material:" + m.Nombre);
                }
            }
            catch (Exception ex) { result.Detalle.Add("Material " + m.Nombre + ": " + ex.Message); }
        }
    }

    /// <summary>
    /// A null, empty or unknown name yields InvalidElementId, which gives a layer no material.
    /// </summary>
    private ElementId Material(string? nombre) =>
        string.IsNullOrEmpty(nombre) ? ElementId.InvalidElementId
            : _materiales.TryGetValue(nombre, out var id) ? id : ElementId.InvalidElementId;

    /// <summary>
    /// Levels are handled in ascending elevation; each one reuses an existing level matched by name
    /// (ignoring case) or by elevation within 1e-4, and the usados set lets each existing level be
    /// claimed only once.
    /// </summary>
    private void Niveles()
    {
        var existentes = new FilteredElementCollector(_doc).OfClass(typeof(Level)).Cast<Level>().ToList();
        var usados = new HashSet<ElementId>();
        foreach (var n in package.Niveles.OrderBy(x => x.Elevacion))
        {
            Level? lv = existentes.FirstOrDefault(x =>
                    string.Equals(x.Name, n.Nombre, StringComparison.OrdinalIgnoreCase) && !usados.Contains(x.Id))
                ?? existentes.FirstOrDefault(x =>
                    Math.Abs(x.Elevation - n.Elevacion) < 1e-4 && !usados.Contains(x.Id));
            if (lv == null)
            {
                lv = Level.Create(_doc, n.Elevacion);
                result.Niveles++;
            }
            else lv.Elevation = n.Elevacion;
            // Renaming can throw, for example on a name already in use; the level is kept under
            // its current name.
            try { if (lv.Name != n.Nombre) lv.Name = n.Nombre; }
            catch (Exception ex) { ErrorLogger.LogException("MelmeBex", "Puente.NombreNivel", ex); }
            usados.Add(lv.Id);
            // Nivel() reads this map to place hosts.
            _niveles[n.Id] = lv.Id;
            
            // Tipo del nivel, afinado por sus parametros propios.
            var tipo = TipoDeDatum<LevelType>(n.TipoNombre, n.TipoParametros, n.Cabeza);
            // The type is changed only when it differs, which avoids a needless edit.
            if (tipo != null && lv.GetTypeId() != tipo.Id)
                try { lv.ChangeTypeId(tipo.Id); }
                catch (Exception ex) { ErrorLogger.LogException("MelmeBex", "Puente.TipoNivel", ex); }
            _param.Aplicar(lv, n.Parametros, "nivel:" + n.Id);
        }
        // Niveles preexistentes no contenidos en el modelo origen sobran: se
        // borran, cada uno en su propia sub-transaccion.
        foreach (var lv in existentes.Where(x => !usados.Contains(x.Id)))
        {
            // A level that cannot be deleted is rolled back alone and stays in the project.
            using var st = new SubTransaction(_doc);
            st.Start();
            try { _doc.Delete(lv.Id); st.Commit(); }
            catch (Exception ex) { st.RollBack(); ErrorLogger.LogException("MelmeBex", "Puente.BorrarNivel", ex); }
        }
        _param.OlvidarCache();
    }

    /// <summary>
    /// Each grid is built from the first curve of its source curve only.
    /// </summary>
    private void Ejes()
    {
        var nombresExistentes = new HashSet<string>(
            new FilteredElementCollector(_doc).OfClass(typeof(Grid)).Select(g => g.Name),
            StringComparer.OrdinalIgnoreCase);
        foreach (var eje in package.Ejes)
        {
            try
            {
                var cs = PuenteGeometria.Curvas(eje.Curva, null);
                var c = cs.FirstOrDefault();
                if (c == null) continue;
                // Arcs and lines are supported; any other curve fails the cast and ends up in
                // result.Detalle.
                Grid grid = c is Arc arc ? Grid.Create(_doc, arc) : Grid.Create(_doc, (Line)c);
                // The source name is applied only if no grid already has it (ignoring case);
                // otherwise the grid keeps the default name Revit gives it.
                if (!nombresExistentes.Contains(eje.Nombre))
                {
                    grid.Name = eje.Nombre;
                    nombresExistentes.Add(eje.Nombre);
                }

                // Tipo de eje, antes de extender
                var tipo = TipoDeDatum<GridType>(eje.TipoNombre, eje.TipoParametros, eje.Cabeza);
                if (tipo != null && grid.GetTypeId() != tipo.Id)
                    try { grid.ChangeTypeId(tipo.Id); }
                    catch (Exception ex) { ErrorLogger.LogException("MelmeBex", "Puente.TipoEje", ex); }
                // Extents are set only when both bounds exist and ZMax is greater than ZMin.
                if (eje.ZMin != null && eje.ZMax != null && eje.ZMax > eje.ZMin)
                    try { grid.SetVerticalExtents(eje.ZMin.Value, eje.ZMax.Value); }
                    catch (Exception ex) { ErrorLogger.LogException("MelmeBex", "Puente.ExtensionEje", ex); }
                if (eje.Parametros != null)
                    _param.Aplicar(grid, eje.Parametros.Where(p => p.BuiltInId != -1008000).ToList(), "eje:" + eje.Nombre);
                // Counted only after the grid was created without throwing.
                result.Ejes++;
            }
            catch (Exception ex) { result.Detalle.Add("Eje " + eje.Nombre + ": " + ex.Message); }
        }
    }

    /// <summary>
    /// Resuelve (y reusa dentro de la version) un tipo de datum nivel/eje
    /// (LevelType / GridType) por su nombre del origen. Si la version destino
    /// no lo tiene, se duplica uno existente y se le aplican los parametros de
    /// tipo. <paramref name="cabeza"/> nombra la familia de simbolo de cabeza,
    /// que se busca por nombre en el destino y se asigna al tipo.
    /// </summary>
    private T? TipoDeDatum<T>(string nombre, List<ParamDto>? parametros, string? cabeza = null) where T : ElementType
    {
        if (string.IsNullOrWhiteSpace(nombre)) return null!;
        // The key includes the type's class name, so a LevelType and a GridType with the same name
        // are cached apart, for example "LevelType|Cota".
        string clave = typeof(T).Name + "|" + nombre;
        if (_tiposDatum.TryGetValue(clave, out var id)) return _doc.GetElement(id) as T;
        var existentes = new FilteredElementCollector(_doc).OfClass(typeof(T)).Cast<T>().ToList();
        T? tipo = existentes.FirstOrDefault(t => string.Equals(t.Name, nombre, StringComparison.OrdinalIgnoreCase));
        try
        {
            // Without a name match, the first existing type of T is duplicated under the cleaned
            // name; if none exists, no type is returned.
            if (tipo == null && existentes.FirstOrDefault() is { } plantilla)
                tipo = plantilla.Duplicate(Nombres.Limpio(nombre)) as T;
        }
        catch (Exception ex) { ErrorLogger.LogException("MelmeBex", "Puente.TipoDatum", ex); }
        if (tipo == null) return null!;
        // Parameters and the head are applied only on the first resolution, because later calls
        // return from the cache.
        if (parametros != null)
            _param.Aplicar(tipo, parametros, "tipo:" + clave);
        if (!string.IsNullOrEmpty(cabeza))
        {
            // Se resuelve la familia de simbolo por nombre y se le apunta el
            // parametro de cabeza del tipo.
            try
            {
                var sym = new FilteredElementCollector(_doc).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>()
                    .FirstOrDefault(s => string.Equals(s.FamilyName, cabeza, StringComparison.OrdinalIgnoreCase));
                // The head parameter is chosen by T: LEVEL_HEAD_TAG for levels, GRID_HEAD_TAG
                // otherwise.
                var p = tipo.get_Parameter(typeof(T) == typeof(LevelType)
                    ? BuiltInParameter.LEVEL_HEAD_TAG : BuiltInParameter.GRID_HEAD_TAG);
                if (sym != null && p != null && !p.IsReadOnly && p.AsElementId() != sym.Id) p.Set(sym.Id);
            }
            catch (Exception ex) { ErrorLogger.LogException("MelmeBex", "Puente.CabezaDatum", ex); }
        }
        _tiposDatum[clave] = tipo.Id;
        return tipo;
    }

    private void Ubicacion()
    {
        if (package.Ubicacion == null) return;
        try
        {
            var u = package.Ubicacion;
            // The package's east, north, elevation and angle are assigned to the project origin
            // XYZ.Zero.
            _doc.ActiveProjectLocation.SetProjectPosition(XYZ.Zero,
                new ProjectPosition(u.Este, u.Norte, u.Elevacion, u.Angulo));
        }
        catch (Exception ex) { result.Detalle.Add("Coordenadas: " + ex.Message); }
    }

    /// <summary>
    /// Uses the mapped level when there is one; otherwise takes z from the point, then the first
    /// curve point, then the box minimum, else 0, and picks the highest imported level at or below
    /// z + 1e-3, or the lowest level if none is at or below it.
    /// </summary>
    private ElementId Nivel(ElementoDto e)
    {
        if (_niveles.TryGetValue(e.NivelId, out var id)) return id;
        double z = e.Punto?[2]
            ?? e.Curva?.Points.FirstOrDefault()?[2]
            ?? (e.CajaMin != null ? e.CajaMin[2] : 0);
        var niveles = _niveles.Values.Select(i => _doc.GetElement(i)).OfType<Level>()
            .OrderBy(l => l.Elevation).ToList();
        // With levels at 0 and 3, z = 2.9995 gives the level at 3 because 3 ≤ 3.0005, while z = -1
        // matches nothing and falls back to the level at 0.
        var lv = niveles.LastOrDefault(l => l.Elevation <= z + 1e-3) ?? niveles.FirstOrDefault();
        return lv?.Id ?? ElementId.InvalidElementId;
    }

    /// <summary>
    /// Resolves a project type for the element's source type, filtering candidates, then matching
    /// by exact, case-sensitive name.
    /// </summary>
    private T? TipoNativo<T>(ElementoDto e, Func<T, bool>? filtro = null, Action<T, TipoDto>? ajustar = null) where T : ElementType
    {
        if (_tiposResueltos.TryGetValue(e.TipoId, out var id)) return _doc.GetElement(id) as T;
        _tipos.TryGetValue(e.TipoId, out var t);
        var cands = new FilteredElementCollector(_doc).OfClass(typeof(T)).Cast<T>()
            .Where(x => filtro == null || filtro(x)).ToList();
        if (cands.Count == 0) return null!;
        T? tipo = t != null ? cands.FirstOrDefault(x => x.Name == t.Nombre) : null;
        if (tipo == null && t != null)
        {
            // Only a newly duplicated type goes through ajustar, so existing matched types keep
            // their own layers.
            tipo = cands[0].Duplicate(t.Nombre) as T;
            if (tipo != null) ajustar?.Invoke(tipo, t);
        }
        // Without source type data, the first candidate is used as it is.
        tipo ??= cands[0];
        // Escribe los parametros de tipo del origen.
        if (t != null) _param.Aplicar(tipo, t.Parametros, "tipo:" + t.Id);
        // The cache is keyed by source TipoId, so the lookup and the parameter writes happen once
        // per source type.
        _tiposResueltos[e.TipoId] = tipo.Id;
        return tipo;
    }

    private void Estructura(HostObjAttributes tipo, TipoDto t)
    {
        if (t.Capas == null || t.Capas.Count == 0) return;
        try
        {
            // Each layer keeps its thickness; a function text that does not parse as
            // MaterialFunctionAssignment becomes Structure.
            var capas = t.Capas.Select(c =>
            {
                return new CompoundStructureLayer(
                    c.Espesor,
                    Enum.TryParse<MaterialFunctionAssignment>(c.Funcion, out var f) ? f : MaterialFunctionAssignment.Structure,
                    Material(c.Material));
            }).ToList();
            var cs = CompoundStructure.CreateSimpleCompoundStructure(capas);
            // Non-wall types are set to CapNotAllowed.
            if (tipo is not WallType)
                try { cs.EndCap = EndCapCondition.CapNotAllowed; }
                catch (Exception ex) { ErrorLogger.LogException("MelmeBex", "Puente.Remate", ex); }
            // Nucleo envolvente del origen.
            try
            {
                // Shell-layer counts come from the source; if they fail, the failure is logged and
                // the structure is still applied without them.
                cs.SetNumberOfShellLayers(ShellLayerType.Exterior, t.CapasExteriores);
                cs.SetNumberOfShellLayers(ShellLayerType.Interior, t.CapasInteriores);
            }
            catch (Exception ex) { ErrorLogger.LogException("MelmeBex", "Puente.Nucleo", ex); }
            tipo.SetCompoundStructure(cs);
        }
        catch (Exception ex) { result.Detalle.Add("Capas de " + t.Nombre + ": " + ex.Message); }
    }

    private Element? CrearAnfitrion(ElementoDto e)
    {
        var nivelId = Nivel(e);
        // Without a resolvable level no host is built.
        if (nivelId == ElementId.InvalidElementId) return null!;
        double nivelZ = (_doc.GetElement(nivelId) as Level)?.Elevation ?? 0;
        if (e.Clase == "Wall")
        {
            if (e.Curva == null) return null!;
            // The curve is converted relative to the level elevation nivelZ.
            var c = PuenteGeometria.Curvas(e.Curva, nivelZ).FirstOrDefault();
            if (c == null) return null!;
            // Only basic walls qualify, and Estructura is passed as ajustar, so new duplicated
            // types get their layers.
            var wt = TipoNativo<WallType>(e, w => w.Kind == WallKind.Basic, Estructura);
            if (wt == null) return null!;
            // The wall counts as structural only when the parameter with BuiltInId -1001596 has
            // IntegerValue 1.
            bool estructural = e.Parametros.FirstOrDefault(p => p.BuiltInId == -1001596)?.IntegerValue == 1;
            // Height is at least 0.1 internal units, even if the source height is zero or
            // negative.
            var w = Wall.Create(_doc, c, wt.Id, nivelId, Math.Max(e.Altura, 0.1), e.DesfaseBase, e.Volteado, estructural);
            var fc = e.Parametros.FirstOrDefault(p => p.BuiltInId == -1001122)?.IntegerValue;
            if (fc != null)
            {
                w.get_Parameter(BuiltInParameter.WALL_KEY_REF_PARAM)?.Set(fc.Value);
                // Changing WALL_KEY_REF_PARAM can move the location curve, so the source curve is
                // assigned again to keep the wall on it.
                if (w.Location is LocationCurve lc) lc.Curve = c;
            }
            result.Nativos++;
            return w;
        }
        if (e.Contornos == null || e.Contornos.Count == 0) return null!;
        var lazos = new List<CurveLoop>();
        // Each contour becomes a CurveLoop; a contour that cannot form a loop is logged and
        // dropped.
        foreach (var contorno in e.Contornos)
        {
            var cs = contorno.SelectMany(c => PuenteGeometria.Curvas(c, nivelZ)).ToList();
            try { lazos.Add(CurveLoop.Create(cs)); }
            catch (Exception ex) { ErrorLogger.LogException("MelmeBex", "Puente.Bucle", ex); }
        }
        if (lazos.Count == 0) return null!;
        if (e.Clase == "Floor")
        {
            var ft = TipoNativo<FloorType>(e, f => !f.IsFoundationSlab, Estructura);
            if (ft == null) return null!;
            // The first loop is the floor outline, and the remaining loops are passed as the
            // additional loops.
            var f = FloorFactory.CreateFloorFromLoops(_doc, lazos[0], lazos.Skip(1).ToList(), ft.Id, nivelId);
            if (f != null) result.Nativos++;
            return f!;
        }
        var ct = TipoNativo<CeilingType>(e, null, Estructura);
        if (ct == null) return null!;
        // Ceilings receive every loop, and the Nativos count rises only when creation returns an
        // element.
        var cl = CeilingFactory.CreateCeiling(_doc, lazos, ct.Id, nivelId);
        if (cl != null) result.Nativos++;
        return cl!;
    }
}

/*
 * Ejecutar runs the import as a fixed sequence of stages: families and head symbols, materials and
 * levels, parameter definitions, native hosts and installations, hosted families, checks, fallback
 * geometry, rooms and documentation. Each unit of work goes through Paso, which opens one
 * transaction, or through Lotes, which splits elements into groups of 50 and retries a rejected
 * group element by element. Uno and Forma wrap each single element in a subtransaction so that one
 * failure does not discard its neighbours. The bookkeeping shared by all steps (_creados,
 * _comoForma, _recreadas, resolved types, views, counters and the detail list) is snapshotted
 * before every transaction and restored when Revit rejects it, so the record matches what the
 * document holds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Electrical;

namespace MelmeBex.Commands.PuenteVersiones
{
    /// <summary>
    /// Reconstruye un <see cref="PaqueteModelo"/> dentro de un proyecto Revit:
    /// componentes nativos (muros, suelos, techos, instalaciones, habitaciones,
    /// niveles y ejes) mediante sus propias API, familias cargadas desde
    /// carpeta y lo demás a través de DirectShape conservando
    /// categoría, parámetros y geometría exacta.
    ///
    /// Las transacciones actúan por lotes de elementos, nunca por fases generales: todo
    /// avance se confirma y los fallos no deshacen lo ya importado.
    /// </summary>
    internal sealed partial class PuenteImportador
    {
        /// <summary>
        /// Returns result even when steps failed; their messages are collected in result.Detalle
        /// rather than thrown.
        /// </summary>
        public ResultadoImportacion Ejecutar()
        {
            Etapa("Familias");
            try
            {
                // Names are compared ignoring case, so a family already in the project under
                // different capitalisation is not loaded again.
                var nombresPresentes = new HashSet<string>(
                    new FilteredElementCollector(_doc).OfClass(typeof(Family)).Select(f => f.Name),
                    StringComparer.OrdinalIgnoreCase);
                // Only families named by FamilySymbol types are wanted; a missing one counts as
                // present only when CargarDeCarpeta returns something, so the set handed to
                // Preparar lists the families actually available.
                foreach (var nombre in package.Tipos.Where(t => t.Clase == "FamilySymbol"
                        && !string.IsNullOrEmpty(t.Familia)).Select(t => t.Familia).Distinct(StringComparer.OrdinalIgnoreCase).ToList())
                    if (!nombresPresentes.Contains(nombre) && CargarDeCarpeta(nombre) != null)
                        nombresPresentes.Add(nombre);
                _familias = null;
                // ColocarRecreada later asks _reconstruidas for symbols, parametric families and
                // mirror flags, and returns false whenever it is null.
                _reconstruidas = new PuenteFamilias(_doc, _app, package, _tipos);
                _reconstruidas.Preparar(nombresPresentes);
                result.FamiliasCreadas = _reconstruidas.Reconstruidas.Count;
                result.Detalle.AddRange(_reconstruidas.Detalle);
            }
            catch (Exception ex) { result.Detalle.Add("Familias: " + ex.Message); }
            // Head symbols have their own try, so a failure there does not affect the family count
            // already recorded, and vice versa.
            try
            {
                // The folder path includes the running Revit version number, so each version reads
                // its own set of head families.
                result.Detalle.AddRange(PuenteCabezas.Preparar(
                    _doc, package, Path.Combine(PuenteAutomatico.Carpeta, "Familias", _app.VersionNumber, "Cabezas")));
            }
            catch (Exception e) { result.Detalle.Add("Símbolos de cabeza: " + e.Message); }

            Etapa("Materiales, niveles y parámetros");
            // Materials and levels come before everything that references them; all six calls
            // share one transaction, so if Revit rejects it none of them remain.
            Paso("Materiales y niveles", () =>
            {
                Materiales();
                Niveles();
                Ejes();
                Ubicacion();
                Fases();
                Unidades();
            });
            Paso("Parámetros", () =>
            {
                // Each tuple holds the parameter, the category id it binds to and whether it is a
                // type parameter; one parameter may appear many times, once per category.
                var definiciones = new List<(ParamDto, int, bool)>();
                foreach (var v in package.ParametrosProyecto)
                    foreach (var c in v.Categorias)
                        definiciones.Add((v.Param, c, v.EsTipo));
                foreach (var p in package.InfoProyecto)
                    definiciones.Add((p, (int)BuiltInCategory.OST_ProjectInformation, false));
                // Unbound parameters are left out here; they are defined later, only for elements
                // that end up as DirectShape.
                foreach (var e in package.Elementos)
                    foreach (var p in e.Parametros)
                        if (!p.IsUnbound) definiciones.Add((p, e.CategoriaId, false));
                // Type parameters need a category, so types with CategoriaId 0 contribute nothing.
                foreach (var t in package.Tipos)
                    foreach (var p in t.Parametros)
                        if (t.CategoriaId != 0 && !p.IsUnbound) definiciones.Add((p, t.CategoriaId, true));
                // View and sheet parameters with a BuiltInId are skipped here; only the others get
                // definitions.
                foreach (var v in package.Vistas)
                    foreach (var p in v.Parametros)
                        if (p.BuiltInId == null && !p.IsUnbound) definiciones.Add((p, (int)BuiltInCategory.OST_Views, false));
                foreach (var l in package.Planos)
                    foreach (var p in l.Parametros)
                        if (p.BuiltInId == null && !p.IsUnbound) definiciones.Add((p, (int)BuiltInCategory.OST_Sheets, false));
                _param.PrepararDefiniciones(definiciones);
                // Project information receives its values right after the definitions exist, in
                // the same transaction.
                _param.Aplicar(_doc.ProjectInformation, package.InfoProyecto, "ProjectInformation");
            });

            var muros = package.Elementos.Where(e => e.Clase == "Wall" || e.Clase == "Floor"
                || e.Clase == "Ceiling" || e.Clase == "CurtainWall").ToList();
            var instalaciones = package.Elementos.Where(e => e.Clase == "Pipe" || e.Clase == "Duct"
                || e.Clase == "CableTray" || e.Clase == "Conduit").ToList();
            // Only free-standing loadable instances: in-place ones and those with a parent
            // (PadreId >= 0) are left for the geometry stage.
            var familias = package.Elementos.Where(e => e.Clase == "FamilyInstance" && !e.EnSitio && e.PadreId < 0).ToList();

            Etapa("Elementos nativos y familias");
            // Hosts are created before installations and families, so hosted instances can find
            // their host in _creados.
            Lotes("Muros y suelos", muros, e => Uno(e, e.Clase == "CurtainWall" ? (Func<ElementoDto, Element>)CrearMuroCortina : CrearAnfitrion));
            Lotes("Instalaciones", instalaciones, e => Uno(e, CrearMep));
            Lotes("Cubiertas", package.Elementos.Where(x => x.Clase == "Roof"), e => Uno(e, CrearCubierta));
            Lotes("Cubiertas por extrusión", package.Elementos.Where(x => x.Clase == "RoofExt"), e => Uno(e, CrearCubiertaExtrusion));
            Lotes("Topografía", package.Elementos.Where(x => x.Clase == "Topo"), e => Uno(e, CrearTopo));
            Lotes("Huecos", package.Elementos.Where(x => x.Clase == "Opening"), e => Uno(e, CrearHueco));
            Lotes("Líneas de modelo", package.Elementos.Where(x => x.Clase == "ModelLine"), e => Uno(e, CrearLineaModelo));
            Escaleras();
            Lotes("Barandillas", package.Elementos.Where(x => x.Clase == "Railing"), e => Uno(e, CrearBarandilla));
            // Unhosted instances (AnfitrionId < 0) go first, then hosted ones, which can rest on
            // instances created in the previous pass.
            Lotes("Familias", familias.Where(f => f.AnfitrionId < 0), e => Uno(e, CrearFamilia));
            Lotes("Familias hospedadas", familias.Where(f => f.AnfitrionId >= 0), e => Uno(e, CrearFamilia));

            Etapa("Comprobación");
            Paso("Comprobación", Comprobar);
            // Connections run only after all installations and families exist.
            Paso("Conexiones de instalaciones", Conectar);

            Etapa("Geometría exacta");
            // The fallback runs over every element after native creation; anything already in
            // _creados or without geometry is skipped, so each element is represented at most
            // once.
            Lotes("Geometría exacta", package.Elementos, e =>
            {
                if (_creados.ContainsKey(e.Id) || SinGeometria(e)) return;
                // Los elementos cuyo padre ya se creó de forma nativa no se
                // representan aparte.
                if (e.PadreId >= 0 && _creados.ContainsKey(e.PadreId) && !_comoForma.Contains(e.PadreId)
                    && !_recreadas.Contains(e.PadreId)) return;
                // Example: a nested instance whose parent became a native wall is skipped, while
                // one whose parent became a DirectShape or a recreated family gets its own shape.
                Forma(e);
            });

            // This must follow the geometry stage because it reads _comoForma, which only Forma
            // fills.
            Paso("Parámetros de familia", () =>
            {
                // Los DirectShape conservan los parámetros propios de sus familias.
                var formas = package.Elementos.Where(e => _comoForma.Contains(e.Id)).ToList();
                var paramsForma = new List<(ParamDto, int, bool)>();
                foreach (var e in formas)
                {
                    int cat = CategoriaForma(e.CategoriaId);
                    foreach (var p in e.Parametros)
                        if (p.IsUnbound) paramsForma.Add((p, cat, false));
                    if (_tipos.TryGetValue(e.TipoId, out var tipo))
                        foreach (var p in tipo.Parametros)
                            if (p.IsUnbound) paramsForma.Add((p, cat, true));
                }
                // With no unbound parameters nothing is defined and no shape is touched.
                if (paramsForma.Count == 0) return;
                _param.PrepararDefiniciones(paramsForma);
                foreach (var e in formas)
                {
                    // Every id in _comoForma was added together with its _creados entry in Forma,
                    // so the key exists; the element itself may be gone, hence the null check.
                    var el = _doc.GetElement(_creados[e.Id]);
                    if (el == null) continue;
                    _param.Aplicar(el, e.Parametros, e.UniqueId);
                    if (_tipos.TryGetValue(e.TipoId, out var tipo)
                        && _doc.GetElement(el.GetTypeId()) is ElementType et)
                        _param.Aplicar(et, tipo.Parametros, "tipo:" + tipo.Id);
                }
            });

            Etapa("Habitaciones");
            // Separations are committed in their own transaction before rooms are created.
            Paso("Separaciones", Separaciones);
            Lotes("Habitaciones", package.Elementos.Where(x => x.Clase == "Room" || x.Clase == "Space"),
                e => Uno(e, CrearHabitacion));

            Etapa("Vistas, planos y anotaciones");
            Documentacion();

            Etapa("");
            return result;
        }
        #region Transacciones

        /// <summary>El avance se confirma; lo que falla, se deshace entero.</summary>
        private bool Paso(string nombre, Action accion, bool informar = true)
        {
            // The snapshot is taken before the transaction starts, so both failure paths below can
            // return the bookkeeping to this point.
            var antes = Instantanea();
            using (var tr = new Transaction(_doc, "Evvilin: " + nombre))
            {
                var opciones = tr.GetFailureHandlingOptions();
                // The Silenciador preprocessor is attached to this transaction only;
                // SetClearAfterRollback(true) clears failure information once a rollback happens.
                opciones.SetFailuresPreprocessor(new Silenciador());
                opciones.SetClearAfterRollback(true);
                tr.SetFailureHandlingOptions(opciones);
                tr.Start();
                try
                {
                    accion();
                    // Commit can return a status other than Committed without throwing; that case
                    // is handled like an exception, with bookkeeping restored and false returned.
                    if (tr.Commit() == TransactionStatus.Committed) return true;
                    Restaurar(antes);
                    // Restaurar trims Detalle first, so this message is appended after the trim
                    // and survives.
                    if (informar) result.Detalle.Add("[" + nombre + "] Revit no aceptó este paso y se deshizo.");
                    return false;
                }
                catch (Exception ex)
                {
                    // Roll back only while the transaction is still open, since accion or Commit
                    // may throw after it has ended.
                    if (tr.HasStarted() && !tr.HasEnded()) tr.RollBack();
                    Restaurar(antes);
                    if (informar) result.Detalle.Add("[" + nombre + "] " + ex.Message);
                    Diagnostics2.ErrorLogger.LogException("MelmeBex", "PuenteImportador.Paso", "[Puente] " + nombre + ": " + ex.Message, ex);
                    return false;
                }
            }
        }

        /// <summary>
        /// Una transacción por lote de elementos. Si su lote no se acepta, cada elemento
        /// se intenta por separado para no perder el trabajo de los correctos.
        /// </summary>
        private void Lotes(string nombre, IEnumerable<ElementoDto> elementos, Action<ElementoDto> accion)
        {
            // The sequence is materialised once, so Skip/Take and the per-element retry see the
            // same list.
            var todos = elementos.ToList();
            // Groups of 50: with 120 elements the transactions cover items 0–49, 50–99 and
            // 100–119.
            for (int i = 0; i < todos.Count; i += 50)
            {
                var grupo = todos.Skip(i).Take(50).ToList();
                // Paso runs silently here; a rejected group is restored to its snapshot, which
                // also drops any detail lines written while it ran.
                if (Paso(nombre, () => { foreach (var e in grupo) accion(e); }, false)) continue;
                // Each element of a rejected group gets its own transaction, so the good ones are
                // kept and only the rejected ones get a line.
                foreach (var e in grupo)
                    if (!Paso(nombre, () => accion(e), false))
                        result.Detalle.Add($"{e.Categoria} {e.Id}: Revit no lo aceptó ({nombre}).");
            }
        }

        /// <summary>
        /// Estado del registro de la importación antes de una transacción: qué
        /// elementos se crearon, qué tipos y vistas se resolvieron y los contadores.
        /// Permite deshacerlo si Revit no acepta la transacción.
        /// </summary>
        private Memoria Instantanea() => new Memoria(
            new HashSet<long>(_creados.Keys),
            new HashSet<long>(_comoForma),
            new HashSet<long>(_recreadas),
            new Dictionary<long, ElementId>(_tiposResueltos),
            new Dictionary<string, ElementId>(_tiposForma),
            new HashSet<ElementId>(_simbolosConParametros),
            new Dictionary<long, ElementId>(_vistas),
            new[] { result.Nativos, result.Familias, result.Formas, result.Fallidos, result.Habitaciones, result.Niveles, result.Ejes, result.Materiales },
            result.Detalle.Count);

        /// <summary>Devuelve el registro de la importación a una instantánea previa.</summary>
        private void Restaurar(Memoria e)
        {
            // Only keys are stored in the snapshot, so entries added since are removed, while
            // entries that already existed keep their current value.
            foreach (var k in _creados.Keys.Where(k => !e.Creados.Contains(k)).ToList()) _creados.Remove(k);
            // IntersectWith drops ids added after the snapshot.
            _comoForma.IntersectWith(e.ComoForma);
            _recreadas.IntersectWith(e.Recreadas);

            // Dictionaries are cleared and refilled, so both added and changed entries return to
            // their snapshot values.
            _tiposResueltos.Clear();
            foreach (var kv in e.TiposResueltos) _tiposResueltos[kv.Key] = kv.Value;
            _tiposForma.Clear();
            foreach (var kv in e.TiposForma) _tiposForma[kv.Key] = kv.Value;
            _simbolosConParametros.Clear();
            _simbolosConParametros.UnionWith(e.SimbolosConParametros);
            _vistas.Clear();
            foreach (var kv in e.Vistas) _vistas[kv.Key] = kv.Value;

            // Index order must match the counters array built in Instantanea.
            result.Nativos = e.Contadores[0]; result.Familias = e.Contadores[1]; result.Formas = e.Contadores[2];
            result.Fallidos = e.Contadores[3]; result.Habitaciones = e.Contadores[4]; result.Niveles = e.Contadores[5];
            result.Ejes = e.Contadores[6]; result.Materiales = e.Contadores[7];
            // Detail lines written during the rejected transaction are cut off at the saved count.
            if (result.Detalle.Count > e.Detalle) result.Detalle.RemoveRange(e.Detalle, result.Detalle.Count - e.Detalle);

            // _familias and the parameter cache are not part of the snapshot, so they are cleared
            // rather than restored.
            _familias = null;
            _param.OlvidarCache();
        }

        /// <summary>
        /// Creates one element through the given factory inside a subtransaction; a null result is
        /// rolled back and not recorded, and an exception is written to Detalle instead of stopping
        /// the batch.
        /// </summary>
        private void Uno(ElementoDto e, Func<ElementoDto, Element> crear)
        {
            using (var sub = new SubTransaction(_doc))
            {
                sub.Start();
                try
                {
                    var elemento = crear(e);
                    if (elemento == null) { sub.RollBack(); return; }
                    _param.Aplicar(elemento, e.Parametros, e.UniqueId);
                    // Instances built by Uno prefer the stored point over the transformation
                    // (porPunto true).
                    if (elemento is FamilyInstance fi) Reubicar(fi, e, true);
                    // The element is recorded only after parameters and relocation succeed, so
                    // _creados never holds an element whose subtransaction was rolled back.
                    _creados[e.Id] = elemento.Id;
                    sub.Commit();
                }
                catch (Exception ex)
                {
                    sub.RollBack();
                    // The error is absorbed here, so the other elements of the batch still commit
                    // with the outer transaction.
                    result.Detalle.Add(string.Format("{0} {1}: {2}", e.Categoria, e.Id, ex.Message));
                }
            }
        }

        private void Forma(ElementoDto e)
        {
            // A recreated family is tried first; when that returns false, because there is no
            // symbol or placement failed, the element falls back to a DirectShape.
            if (ColocarRecreada(e)) return;
            using (var sub = new SubTransaction(_doc))
            {
                sub.Start();
                try
                {
                    var mallas = e.Mallas;
                    // Without world meshes, shared raw geometry from package.Geometrias is placed
                    // using the element's transformation.
                    if (mallas == null && e.GeoId != null && e.Transformacion != null
                        && package.Geometrias.TryGetValue(e.GeoId, out var crudas))
                        mallas = PuenteGeometria.AlMundo(crudas, e.Transformacion);
                    var ds = PuenteGeometria.CrearForma(_doc, e, mallas, NombreTipo(e),
                        Material, _tiposForma);
                    // A null shape counts as failed without a detail line.
                    if (ds == null) { sub.RollBack(); result.Fallidos++; return; }
                    _param.Aplicar(ds, e.Parametros, e.UniqueId);
                    if (_tipos.TryGetValue(e.TipoId, out var tp)
                        && _doc.GetElement(ds.GetTypeId()) is ElementType et)
                        _param.Aplicar(et, tp.Parametros, "tipo:" + tp.Id);
                    _creados[e.Id] = ds.Id;
                    // _comoForma marks the element as a DirectShape, so the family-parameter step
                    // and the child filtering can find it.
                    _comoForma.Add(e.Id);
                    result.Formas++;
                    sub.Commit();
                    // AbrirHueco runs after the subtransaction has committed, outside it.
                    AbrirHueco(e);
                }
                catch (Exception ex)
                {
                    sub.RollBack();
                    result.Fallidos++;
                    result.Detalle.Add(string.Format("{0} {1} (forma): {2}", e.Categoria, e.Id, ex.Message));
                }
            }
        }

        /// <summary>
        /// Ubica una familia en sitio recreada por geometría. Con orientación
        /// la coloca sobre un plano de trabajo y comprueba su eje Z contra la
        /// transformación guardada.
        /// </summary>
        private bool ColocarRecreada(ElementoDto e)
        {
            // An attempt needs the family rebuilder, a geometry id and a transformation; without
            // any of them it returns false at once.
            if (_reconstruidas == null || e.GeoId == null || e.Transformacion == null) return false;
            var simbolo = _reconstruidas.Simbolo(e.GeoId, e.TipoId);
            if (simbolo == ElementId.InvalidElementId || !(_doc.GetElement(simbolo) is FamilySymbol fs))
                return false;
            var t = e.Transformacion;
            // The transformation holds origin t[0..2], X axis t[3..5], Y axis t[6..8] and Z axis
            // t[9..11]; a Z axis with z-component 1, such as (0,0,1), counts as upright and takes
            // the level-based branch.
            bool orientada = Math.Abs(t[11] - 1) > 1e-6;
            bool primera = false;
            using (var sub = new SubTransaction(_doc))
            {
                sub.Start();
                try
                {
                    // An inactive symbol must be activated, and the document regenerated, before
                    // an instance can be placed.
                    if (!fs.IsActive) { fs.Activate(); _doc.Regenerate(); }
                    // Add returns true only the first time a symbol is seen, so its type
                    // parameters are written once; the set is part of the snapshot, so after a
                    // rollback they can be written again.
                    if ((primera = _simbolosConParametros.Add(fs.Id)) && _tipos.TryGetValue(e.TipoId, out var tt)) _param.Aplicar(fs, tt.Parametros, "tipo:" + tt.Id);
                    var origen = new XYZ(t[0], t[1], t[2]);
                    FamilyInstance fi;
                    if (orientada)
                    {
                        var bx = new XYZ(t[3], t[4], t[5]);
                        var by = new XYZ(t[6], t[7], t[8]);
                        var plano = SketchPlane.Create(_doc,
                            Plane.CreateByOriginAndBasis(origen, bx.Normalize(), by.Normalize()));
                        // A sketch plane spanned by the stored X and Y axes carries the instance,
                        // with X as its reference direction.
                        fi = _doc.Create.NewFamilyInstance(origen, fs, bx, plano, StructuralType.NonStructural);
                        _doc.Regenerate();
                        var obtenida = fi.GetTotalTransform().BasisZ;
                        // If the family cannot take the requested tilt, the resulting Z axis
                        // differs beyond 1e-3; the exception rolls back this placement and Forma
                        // builds a DirectShape instead.
                        if (!obtenida.IsAlmostEqualTo(new XYZ(t[9], t[10], t[11]).Normalize(), 1e-3))
                            throw new InvalidOperationException("la familia no admite la orientación del origen");
                    }
                    else
                    {
                        var nivel = _doc.GetElement(Nivel(e)) as Level;
                        fi = nivel != null
                            ? _doc.Create.NewFamilyInstance(origen, fs, nivel, StructuralType.NonStructural)
                            : _doc.Create.NewFamilyInstance(origen, fs, StructuralType.NonStructural);
                        // Upright instances need only a turn about the vertical: an X axis of
                        // (0,1,0) gives Atan2(1,0) = π/2.
                        double angulo = Math.Atan2(t[4], t[3]);
                        if (Math.Abs(angulo) > 1e-9)
                            ElementTransformUtils.RotateElement(_doc, fi.Id,
                                Line.CreateBound(origen, origen + XYZ.BasisZ), angulo);
                    }
                    // Reflexiones de las familias paramétricas.
                    if (_tipos.TryGetValue(e.TipoId, out var tipo) && _reconstruidas.Parametricas.Contains(tipo.Familia))
                    {
                        // Bit 1 mirrors across the plane normal to the X axis and bit 2 across the
                        // plane normal to the Y axis, both through the origin; r = 3 applies both,
                        // and false keeps no copy.
                        int r = _reconstruidas.Reflejo(e);
                        if ((r & 1) != 0)
                            ElementTransformUtils.MirrorElements(_doc,
                                new List<ElementId>() { fi.Id },
                                Plane.CreateByNormalAndOrigin(new XYZ(t[3], t[4], t[5]).Normalize(), origen), false);
                        if ((r & 2) != 0)
                            ElementTransformUtils.MirrorElements(_doc,
                                new List<ElementId>() { fi.Id },
                                Plane.CreateByNormalAndOrigin(new XYZ(t[6], t[7], t[8]).Normalize(), origen), false);
                    }
                    _param.Aplicar(fi, e.Parametros, e.UniqueId);
                    // porPunto false makes the stored origin the target.
                    Reubicar(fi, e, false);
                    _creados[e.Id] = fi.Id;
                    // _recreadas lets children of this element get their own shapes in the
                    // geometry stage.
                    _recreadas.Add(e.Id);
                    result.Familias++;
                    sub.Commit();
                    AbrirHueco(e);
                    return true;
                }
                catch (Exception ex)
                {
                    sub.RollBack();
                    if (primera) _simbolosConParametros.Remove(fs.Id);
                    result.Detalle.Add(string.Format("{0} {1} (familia recreada): {2}",
                        e.Categoria, e.Id, ex.Message));
                    return false;
                }
            }
        }

        /// <summary>
        /// Ajuste fino: lleva la instancia al origen de la transformación guardada
        /// o, si se colocó por punto, a ese punto. Una diferencia solo vertical se
        /// corrige con el desfase; el resto se traslada.
        /// </summary>
        private void Reubicar(FamilyInstance fi, ElementoDto e, bool porPunto = false)
        {
            // Errors are logged and swallowed, so a failed adjustment leaves the instance where it
            // is and does not roll back the caller's subtransaction.
            try
            {
                // Curve-based instances are never moved here.
                if (fi.Location is LocationCurve) return;
                // The transformation is used unless the caller placed by point and a point exists;
                // with no usable target the method returns.
                bool transformacion = e.Transformacion != null && !(porPunto && e.Punto != null);
                // Regenerate so that GetTotalTransform and Location reflect the latest changes.
                _doc.Regenerate();
                XYZ objetivo, origen;
                if (transformacion)
                {
                    var t = e.Transformacion;
                    objetivo = new XYZ(t[0], t[1], t[2]);
                    origen = fi.GetTotalTransform().Origin;
                }
                else if (e.Punto != null && fi.Location is LocationPoint lp)
                {
                    objetivo = PuenteGeometria.ToXyz(e.Punto);
                    origen = lp.Point;
                }
                else return;
                var d = objetivo - origen;
                // When both of these parameters exist, the vertical part of the correction is
                // dropped and only the horizontal offset is applied.
                if (fi.get_Parameter((BuiltInParameter)(-1001350)) != null
                    && fi.get_Parameter((BuiltInParameter)(-1001351)) != null)
                    d = new XYZ(d.X, d.Y, 0);
                // Differences under 1e-4 are ignored.
                if (d.GetLength() < 1e-4) return;
                // The first of the two offset parameters found is used.
                var desfase = fi.get_Parameter((BuiltInParameter)(-1001364))
                            ?? fi.get_Parameter((BuiltInParameter)(-1001360));
                // Example: target z 3.0, instance at 2.5, no horizontal gap: the offset grows by
                // 0.5, the instance is measured again, and only any remainder is moved.
                if (Math.Abs(d.X) < 1e-4 && Math.Abs(d.Y) < 1e-4 && desfase != null && !desfase.IsReadOnly)
                {
                    // Solo una diferencia vertical: se reescribe el desfase.
                    desfase.Set(desfase.AsDouble() + d.Z);
                    _doc.Regenerate();
                    var res = objetivo - (transformacion
                        ? fi.GetTotalTransform().Origin
                        : ((LocationPoint)fi.Location).Point);
                    if (res.GetLength() < 1e-4) return;
                    d = res;
                }
                // Whatever difference the offset did not absorb, horizontal or vertical, is
                // applied as a plain translation.
                ElementTransformUtils.MoveElement(_doc, fi.Id, d);
            }
            catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("MelmeBex", "Puente.Reubicar", ex); }
        }

        #endregion
    }
}

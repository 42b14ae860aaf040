/*
 * Keeps each brick wall's state in Revit extensible storage and responds to door and window
 * changes by cutting brick pieces and later restoring them. A dynamic updater is registered once
 * and calls Procesar on every qualifying change. Procesar reads each stored wall record through
 * Leer and first restores the bricks removed for openings that were deleted, moved or rehosted. It
 * then cuts again for added or changed openings through RegistrarVano, writes the records back
 * through Escribir and rebuilds the mortar joints of every wall it touched. A record is read from
 * the current schema or, if absent, from the older one, and every write goes to the current schema
 * and deletes the older entity; writes and element creation or deletion need an open transaction.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Annotations;
using App.Resources;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using MelmeBex.Models.SmartBrick;
using Diagnostics2;

namespace App.BrickEdges
{
    /// <summary>
    /// El motor de SmartBrick. El estado de cada muro vive en un registro ExtensibleStorage
    /// (tipos de ladrillo, mortero, ajuste de junta y <b>registro de cada vano</b>). Un
    /// <b>Updater</b> corta las piezas al crear o mover puertas y ventanas y las
    /// restaura cuando el vano se mueve o se borra.
    /// </summary>
    public static class BrickWallManager
    {
        private const string EsquemaNombre = "EvvilinMuroLadrilloV3";
        private const string CampoTipos = "Tipos";      // array ElementId, tipos activos, en orden
        private const string CampoVanos = "Vanos";      // map string(vanoId) → string(registro)
        private const string CampoMortero = "Mortero";  // ElementId de las juntas de mortero
        private const string CampoJunta = "Junta";      // string: ajuste de junta serializado
        public const string Aplicacion = "Evvilin.SmartBrick";
        public const string DatoPieza = "LadrilloCortado";
        private const double M2F = 3.280839895013123;      // metros → pies
        private const double Cm3 = 3.531466672148858e-05;  // cm³ → pies³ (volúmenes de pieza)

        /// <summary>
        /// EsquemaGuid identifies the current storage schema and EsquemaV2Guid the older one, which
        /// is only read, migrated and deleted; Guia builds the updater id, so every session
        /// produces the same id.
        /// </summary>
        private static readonly Guid EsquemaGuid = new Guid(StringTable.GetString722());
        private static readonly Guid EsquemaV2Guid = new Guid(StringTable.GetString723());
        private static readonly Guid Guia = new Guid(StringTable.GetString724());

        /// <summary>
        /// Assigned only at the end of a successful RegisterUpdater, and always reset to null by
        /// UnregisterUpdater.
        /// </summary>
        private static UpdaterId _id;


        // ── Updater ──────────────────────────────────────────────────────────

        public static void RegisterUpdater(AddInId addinId)
        {
            // Failures are logged, never rethrown, so the caller never receives an exception from
            // registration.
            try
            {
                var u = new BrickUpdater(addinId);
                var id = u.GetUpdaterId();
                // A second call in the same session finds the id already registered and returns
                // before duplicate triggers are added.
                if (UpdaterRegistry.IsUpdaterRegistered(id)) return;
                // The second argument registers the updater as optional in Revit.
                UpdaterRegistry.RegisterUpdater(u, true);
                // Vanos (puertas y ventanas).
                var filtro = new LogicalOrFilter(
                    new ElementCategoryFilter(BuiltInCategory.OST_Doors),
                    new ElementCategoryFilter(BuiltInCategory.OST_Windows));
                // Addition, geometry change and deletion are separate change types, so each needs
                // its own trigger on the same door-or-window filter; walls get a geometry trigger
                // only.
                UpdaterRegistry.AddTrigger(id, filtro, Element.GetChangeTypeElementAddition());   // crear
                UpdaterRegistry.AddTrigger(id, filtro, Element.GetChangeTypeGeometry());         // mover o redimensionar
                UpdaterRegistry.AddTrigger(id, filtro, Element.GetChangeTypeElementDeletion());  // limpiar
                // El propio muro también es disparador.
                UpdaterRegistry.AddTrigger(id, new ElementClassFilter(typeof(Wall)),
                                           Element.GetChangeTypeGeometry());
                _id = id;
            }
            catch (Exception ex) { ErrorLogger.LogException(StringTable.GetString582(), StringTable.GetString711(), ex); }
        }

        public static void UnregisterUpdater()
        {
            // The null and registration checks make repeated calls, or a call without prior
            // registration, do nothing except reset the field.
            try { if (_id != null && UpdaterRegistry.IsUpdaterRegistered(_id)) UpdaterRegistry.UnregisterUpdater(_id); }
            catch (Exception ex) { ErrorLogger.LogException(StringTable.GetString582(), StringTable.GetString712(), ex); }
            _id = null;
        }

        /// <summary>
        /// Graba que el muro es SmartBrick: añade a los guardados los
        /// «<paramref name="tipos"/>» que falten y, si se da, sustituye el ajuste de junta.
        /// </summary>
        public static void AddTypesToWall(Wall muro, IEnumerable<ElementId> tipos, AjusteJunta junta = null)
        {
            try
            {
                // Reads the stored record (falling back to the older schema), appends only ids not
                // yet present and writes it back, which also migrates an older record; for
                // example, stored [A, B] plus incoming [B, C, null] gives [A, B, C].
                var schema = ObtenerEsquema();
                var reg = Leer(muro, schema);
                foreach (var tipo in tipos)
                    if (tipo != null && tipo != ElementId.InvalidElementId && !reg.Tipos.Contains(tipo))
                        reg.Tipos.Add(tipo);
                // A null junta keeps the stored joint setting instead of clearing it.
                if (junta != null) reg.Junta = junta;
                Escribir(muro, schema, reg);
            }
            catch (Exception ex) { ErrorLogger.LogException(StringTable.GetString582(), StringTable.GetString713(), ex); }
        }

        /// <summary>
        /// Regenera las juntas del muro desde sus parámetros: tipos, ajuste de junta y mortero.
        /// Devuelve el resultado; null si el muro no es SmartBrick, no tiene ajuste de junta
        /// o la generación falla.
        /// </summary>
        public static MortarJointBuilder.JointResult RebuildBrickWall(Document doc, Wall muro)
        {
            // HasBrickData only looks schemas up, so a wall without a record returns null before
            // ObtenerEsquema can build the schema.
            if (!HasBrickData(muro)) return null;
            var schema = ObtenerEsquema();
            var reg = Leer(muro, schema);
            if (reg.Junta == null) return null;
            try
            {
                // Regenerating first lets the joint builder see geometry changed earlier in the
                // same transaction, such as bricks just deleted or put back by Procesar.
                doc.Regenerate();
                var desg = MortarJointBuilder.BuildWallJoints(doc, muro, reg.Tipos, reg.Junta, reg.Mortero);
                if (desg == null) return null;
                var id = desg.ShapeId ?? ElementId.InvalidElementId;
                // The record is rewritten only when the mortar element id changed; a result
                // without ShapeId stores InvalidElementId.
                if (id != reg.Mortero) { reg.Mortero = id; Escribir(muro, schema, reg); }
                return desg;
            }
            catch (Exception ex) { ErrorLogger.LogException(StringTable.GetString582(), StringTable.GetString714(), ex); return null; }
        }

        /// <summary>Lectura sin tocar el documento: true si el muro ya guarda registro en algún esquema.</summary>
        public static bool HasBrickData(Wall muro) =>
            LeerEstado(muro, EsquemaGuid) != null || LeerEstado(muro, EsquemaV2Guid) != null;

        /// <summary>Entidad válida del muro en el esquema dado, o null.</summary>
        private static Entity LeerEstado(Wall muro, Guid guid)
        {
            // Schema.Lookup only finds an existing schema and never creates one, so this read
            // leaves the document unchanged; an entity that is present but invalid counts as
            // absent.
            var schema = Schema.Lookup(guid);
            if (schema == null) return null;
            var e = muro.GetEntity(schema);
            return e != null && e.IsValid() ? e : null;
        }

        /// <summary>Elementos que llevan el registro en alguno de los dos esquemas.</summary>
        private static ElementFilter FiltroRelevante() =>
            new LogicalOrFilter(
                new ExtensibleStorageFilter(EsquemaGuid),
                new ExtensibleStorageFilter(EsquemaV2Guid));

        /// <summary>
        /// Builds the current schema the first time it is needed: an array of type ids, a
        /// string-to-string map of openings, the mortar id and the serialized joint text, all
        /// publicly readable and writable. The field names here must match the ones Leer and
        /// Escribir request.
        /// </summary>
        private static Schema ObtenerEsquema()
        {
            var schema = Schema.Lookup(EsquemaGuid);
            if (schema != null) return schema;

            var b = new SchemaBuilder(EsquemaGuid);
            b.SetSchemaName(StringTable.GetString715());
            b.SetReadAccessLevel(AccessLevel.Public);
            b.SetWriteAccessLevel(AccessLevel.Public);
            b.AddArrayField(StringTable.GetString716(), typeof(ElementId));
            b.AddMapField(StringTable.GetString717(), typeof(string), typeof(string));
            b.AddSimpleField(StringTable.GetString718(), typeof(ElementId));   // mortero
            b.AddSimpleField(StringTable.GetString719(), typeof(string));      // ajuste de junta
            return b.Finish();
        }

        /// <summary>
        /// In-memory copy of one wall's record. Vanos maps each opening's element id to its
        /// serialized RegistroVano; Mortero defaults to InvalidElementId, and Junta is whatever
        /// AjusteJunta.Leer returns for the stored text.
        /// </summary>
        private sealed class WallData
        {
            public List<ElementId> Tipos { get; set; } = new List<ElementId>();
            public Dictionary<ElementId, string> Vanos { get; set; } = new Dictionary<ElementId, string>();
            public ElementId Mortero { get; set; } = ElementId.InvalidElementId;
            public AjusteJunta Junta { get; set; }
        }

        /// <summary>
        /// Registro del muro: el del esquema actual o, si el muro todavía guarda el
        /// esquema anterior, el de ese esquema.
        /// </summary>
        private static WallData Leer(Wall muro, Schema schema)
        {
            // An empty record is returned when neither schema holds a valid entity on the wall.
            var reg = new WallData();
            var e = muro.GetEntity(schema);   // esquema nuevo: Vanos con clave string
            if (e != null && e.IsValid())
            {
                var vanos = e.Get<IDictionary<string, string>>(schema.GetField(StringTable.GetString717()));
                if (vanos != null)
                    foreach (var kv in vanos)
                    {
                        // Keys that do not parse as integers are skipped, so one damaged entry is
                        // dropped instead of failing the whole read; Escribir writes keys as
                        // invariant-culture numbers for this parse.
                        if (!long.TryParse(kv.Key, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n)) continue;
                        reg.Vanos[ElementIdConverter.ToElementId(n)] = kv.Value;
                    }
            }
            else
            {
                var esquema1 = Schema.Lookup(EsquemaV2Guid);
                e = esquema1 == null ? null : muro.GetEntity(esquema1);   // muro con esquema anterior (compatibilidad)
                if (e == null || !e.IsValid()) return reg;   // sin estado
                schema = esquema1;
                var vanos = e.Get<IDictionary<ElementId, string>>(schema.GetField(StringTable.GetString717()));
                if (vanos != null)
                    foreach (var kv in vanos)
                    {
                        // Older records can hold null or invalid keys, and these receive unique
                        // negative ids: the first becomes -2 when the map is empty, and -5 when
                        // three entries are already present. Such ids resolve to no element, so
                        // Procesar restores and drops them on its next pass.
                        var valida = kv.Key != null && kv.Key != ElementId.InvalidElementId;
                        reg.Vanos[valida ? kv.Key : ElementIdConverter.ToElementId(-2 - reg.Vanos.Count)] = kv.Value;
                    }
            }
            // Types, mortar and joint text come from whichever schema supplied the entity; a
            // missing type list becomes an empty list and a missing mortar id becomes
            // InvalidElementId.
            reg.Tipos = e.Get<IList<ElementId>>(schema.GetField(StringTable.GetString716()))?.ToList() ?? new List<ElementId>();
            reg.Mortero = e.Get<ElementId>(schema.GetField(StringTable.GetString718())) ?? ElementId.InvalidElementId;
            reg.Junta = AjusteJunta.Leer(e.Get<string>(schema.GetField(StringTable.GetString719())));
            return reg;
        }

        /// <summary>Guarda el registro en el esquema actual y borra el del esquema anterior.</summary>
        private static void Escribir(Wall muro, Schema schema, WallData reg)
        {
            // A new entity is built on every write, so every field is replaced from reg; an
            // opening id of 123456 is stored as the key "123456".
            var e = new Entity(schema);
            e.Set<IList<ElementId>>(schema.GetField(StringTable.GetString716()), reg.Tipos);
            e.Set<IDictionary<string, string>>(schema.GetField(StringTable.GetString717()),
                reg.Vanos.ToDictionary(kv => ModelExtensions.ElementIdToLong(kv.Key).ToString(CultureInfo.InvariantCulture), kv => kv.Value));
            // A null mortar id is stored as InvalidElementId.
            e.Set(schema.GetField(StringTable.GetString718()), reg.Mortero ?? ElementId.InvalidElementId);
            e.Set(schema.GetField(StringTable.GetString719()), reg.Junta?.Serializar() ?? string.Empty);
            muro.SetEntity(e);

            // Si era un muro con esquema anterior, limpiarle el dato viejo.
            var e1 = Schema.Lookup(EsquemaV2Guid);
            // The older entity is deleted only after SetEntity succeeds, so an exception while
            // writing leaves the older data in place.
            if (e1 != null && muro.GetEntity(e1)?.IsValid() == true) muro.DeleteEntity(e1);
        }

        // ── Motor paramétrico ────────────────────────────────────────────────

        private static void Procesar(Document doc, UpdaterData data)
        {
            // If neither schema exists in the session, no wall can carry a record, and the change
            // is ignored before any schema is created.
            if (Schema.Lookup(EsquemaGuid) == null && Schema.Lookup(EsquemaV2Guid) == null) return;
            var schema = ObtenerEsquema();
            // Deleted ids can no longer be resolved with GetElement, so they are kept as a set to
            // test record keys against; added and modified ids are merged without duplicates.
            var idsBorrados = new HashSet<ElementId>(data.GetDeletedElementIds());
            var idsCambiados = data.GetAddedElementIds().Concat(data.GetModifiedElementIds()).Distinct().ToList();
            var idsCambiadosSet = new HashSet<ElementId>(idsCambiados);   // O(1) por vano en vez de O(k)
            // Only walls that carry a record in either schema are collected.
            var muros = new FilteredElementCollector(doc).OfClass(typeof(Wall)).WherePasses(FiltroRelevante()).Cast<Wall>().ToList();
            // Paso 1: migrar al esquema actual los muros que solo tienen el anterior.
            foreach (var muro in muros)
            {
                // Walls holding only the older entity are rewritten; Leer falls back to the older
                // schema, and Escribir stores the current one and deletes the older.
                if (LeerEstado(muro, EsquemaGuid) != null || LeerEstado(muro, EsquemaV2Guid) == null) continue;
                Escribir(muro, schema, Leer(muro, schema));
            }
            // Paso 2: restaurar los huecos de vanos borrados, movidos o cambiados.
            var despiezados = new Dictionary<ElementId, Wall>();
            foreach (var muro in muros)
            {
                var reg = Leer(muro, schema);
                var cambiado = false;
                // The keys are copied to a list because entries are removed during the loop.
                foreach (var key in reg.Vanos.Keys.ToList())
                {
                    var paso = doc.GetElement(key) as FamilyInstance;
                    // An opening is kept only when it still exists, is still hosted by this wall,
                    // and was neither deleted nor changed. Every other case has its cut undone
                    // here, including a door moved to another wall. Restoring before step 3
                    // re-cuts a moved opening means the old hole is refilled before the new one is
                    // cut.
                    var sigueAqui = paso != null && paso.Host?.Id == muro.Id;
                    if (sigueAqui && !idsBorrados.Contains(key) && !idsCambiadosSet.Contains(key)) continue;
                    // Whether the joint setting has an Aparejo selects the overlap threshold
                    // RestaurarHueco uses after putting bricks back.
                    RestaurarHueco(doc, muro, RegistroVano.Leer(reg.Vanos[key]), reg.Junta?.Aparejo != null);
                    reg.Vanos.Remove(key);
                    cambiado = true;
                }
                if (!cambiado) continue;
                Escribir(muro, schema, reg);
                // Walls are keyed by id, so a wall touched in both steps is rebuilt only once.
                despiezados[muro.Id] = muro;
            }
            // Paso 3: cortar de nuevo los vanos creados o cambiados en muros SmartBrick.
            foreach (var eid in idsCambiados)
            {
                var paso = doc.GetElement(eid) as FamilyInstance;
                // A changed wall is not a FamilyInstance and is skipped here, as is any opening
                // whose host has no record.
                if (!(paso?.Host is Wall destino) || !HasBrickData(destino)) continue;
                // Reading again picks up what step 2 wrote for this wall.
                var reg = Leer(destino, schema);
                var vano = RegistrarVano(doc, destino, reg.Tipos, paso);
                // When RegistrarVano returns null (curved wall or no usable bounds), nothing was
                // cut and the opening stays unrecorded.
                if (vano == null) continue;
                reg.Vanos[paso.Id] = vano.Serializar();
                Escribir(destino, schema, reg);
                despiezados[destino.Id] = destino;
            }
            // The joint rebuild runs last, after every cut and restoration, and skips walls that
            // are no longer valid objects.
            foreach (var muro in despiezados.Values) if (muro.IsValidObject) RebuildBrickWall(doc, muro);
        }

        /// <summary>
        /// Registra y corta las puertas y ventanas alojadas en el muro que todavía no
        /// tienen registro de vano.
        /// </summary>
        public static void RefreshWallOpenings(Document doc, Wall muro)
        {
            // Unlike the updater, this path never restores and never rebuilds joints; only
            // openings without a record are cut, so a repeated call cuts nothing new.
            if (!HasBrickData(muro)) return;
            var schema = ObtenerEsquema();
            var reg = Leer(muro, schema);
            var cambiado = false;
            // The four false arguments leave out rectangular openings, shadows, embedded walls and
            // shared embedded inserts.
            foreach (var eid in ((HostObject)muro).FindInserts(false, false, false, false))
            {
                if (!(doc.GetElement(eid) is FamilyInstance paso) || reg.Vanos.ContainsKey(eid) || !IsDoorOrWindow(paso)) continue;
                var vano = RegistrarVano(doc, muro, reg.Tipos, paso);
                if (vano == null) continue;
                reg.Vanos[eid] = vano.Serializar();
                cambiado = true;
            }
            if (cambiado) Escribir(muro, schema, reg);
        }

        /// <summary>true si el elemento es una puerta o una ventana.</summary>
        internal static bool IsDoorOrWindow(Element e)
        {
            // A null category returns false; otherwise the category id is compared with the
            // built-in door and window categories.
            var cat = e.Category?.Id;
            return cat != null && (cat == new ElementId(BuiltInCategory.OST_Doors)
                                || cat == new ElementId(BuiltInCategory.OST_Windows));
        }

        /// <summary>
        /// Corta las piezas del muro que caen dentro del vano (ladrillos de los tipos del
        /// muro y piezas de borde): la parte que queda fuera se guarda como DirectShape
        /// y la pieza original se borra y se anota para poder restaurarla.
        /// </summary>
        private static RegistroVano RegistrarVano(Document doc, Wall muro, List<ElementId> tiposSet, FamilyInstance vano)
        {
            // Only straight walls are handled; a curved wall returns null before anything is
            // deleted.
            var ml = muro.Location as LocationCurve;
            if (!(ml?.Curve is Line ejeLine)) return null;
            var limites = GetOpeningBounds(doc, vano, ejeLine);
            if (!limites.HasValue) return null;
            var (tmin, tmax, z0, zmax) = limites.Value;
            var origen = ejeLine.GetEndPoint(0);
            // The axis direction is flattened to the XY plane, and normal is that direction turned
            // a quarter-turn in plan.
            var dir = new XYZ(ejeLine.Direction.X, ejeLine.Direction.Y, 0).Normalize();
            var normal = new XYZ(-dir.Y, dir.X, 0);
            // Punto(t, n) is the point t along the axis and n across it at height z0; with origin
            // (0,0), dir (1,0,0) and normal (0,1,0), Punto(2, 0.5) is (2, 0.5, z0).
            XYZ Punto(double t, double n) => new XYZ(origen.X, origen.Y, z0) + dir * t + normal * n;

            // For a wall 0.8 ft thick, semiAncho is 0.4 + 0.328 = 0.728 ft, so the cutting box
            // reaches beyond both wall faces.
            var semiAncho = muro.Width / 2 + 0.32808398950131235;   // medio grueso + 10 cm
            var esquinas = new[] { Punto(tmin, -semiAncho), Punto(tmax, -semiAncho), Punto(tmax, semiAncho), Punto(tmin, semiAncho) };
            var contorno = new CurveLoop();
            for (var i = 0; i < 4; i++) contorno.Append(Line.CreateBound(esquinas[i], esquinas[(i + 1) % 4]));
            // The cutting solid is the plan rectangle extruded upward from z0 by zmax − z0.
            var region = GeometryCreationUtilities.CreateExtrusionGeometry(new List<CurveLoop> { contorno }, XYZ.BasisZ, zmax - z0);
            // caja is the axis-aligned box around the rotated rectangle and serves only as a fast
            // pre-filter; the boolean operations in Quitar decide the exact overlap.
            var caja = new Outline(
                new XYZ(esquinas.Min(p => p.X), esquinas.Min(p => p.Y), z0),
                new XYZ(esquinas.Max(p => p.X), esquinas.Max(p => p.Y), zmax));

            var tipos = new HashSet<ElementId>(tiposSet);
            // Candidates are family instances other than the opening whose type is one of the
            // wall's types, or whose family name starts with a fixed prefix; a missing family name
            // is replaced by fixed text before the test.
            var ladrillos = new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance))
                .WherePasses(new BoundingBoxIntersectsFilter(caja)).Cast<FamilyInstance>()
                .Where(fi => fi.Id != vano.Id
                          && (tipos.Contains(fi.Symbol.Id)
                              || (fi.Symbol.Family?.Name ?? StringTable.DecodedString195())
                                     .StartsWith(StringTable.GetString598(), StringComparison.OrdinalIgnoreCase)))
                .ToList();
            // Edge pieces are the DirectShapes that BrickGeometry.IsBrickShape accepts.
            var bordes = new FilteredElementCollector(doc).OfClass(typeof(DirectShape))
                .WherePasses(new BoundingBoxIntersectsFilter(caja)).Cast<DirectShape>()
                .Where(BrickGeometry.IsBrickShape)
                .ToList();
            var registro = new RegistroVano();

            void Quitar(Element pieza, LadrilloQuitado quitado)
            {
                var solidos = GeometriaSolids(pieza);
                var volumen = solidos.Sum(s => s.Volume);
                // Elements without solid volume are left in place and not recorded.
                if (volumen <= 0) return;
                var dentro = 0.0;
                var restos = new List<GeometryObject>();
                foreach (var s in solidos)
                {
                    try
                    {
                        var interseccion = BooleanOperationsUtils.ExecuteBooleanOperation(s, region, BooleanOperationsType.Intersect);
                        if (interseccion != null) dentro += interseccion.Volume;
                        var resto = BooleanOperationsUtils.ExecuteBooleanOperation(s, region, BooleanOperationsType.Difference);
                        // Remainders smaller than half a cubic centimetre are dropped as slivers.
                        if (resto != null && resto.Volume > 0.5 * Cm3) restos.Add(resto);
                    }
                    catch (Exception ex) { ErrorLogger.LogException(StringTable.GetString582(), StringTable.CachedText7993(), ex); return; }
                }
                // A piece overlapping the opening by less than half a cubic centimetre is left
                // untouched.
                if (dentro < 0.5 * Cm3) return;
                // A remainder shape is kept only when less than 97% of the piece lies inside: with
                // volume 10 and 4 inside (40%) the outside part is saved, but with 9.8 inside
                // (98%) the piece is simply deleted.
                if (dentro < 0.97 * volumen && restos.Count > 0)
                {
                    try
                    {
                        var ds = DirectShape.CreateElement(doc, new ElementId(BuiltInCategory.OST_GenericModel));
                        // RestaurarHueco checks this ApplicationId before deleting a remainder,
                        // and the comment parameter receives the opening's id.
                        ds.ApplicationId = StringTable.GetString588();
                        ds.ApplicationDataId = StringTable.CachedText7987();
                        ds.SetShape(restos);
                        ds.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.Set(
                            string.Format(StringTable.CachedText7994(), ModelExtensions.ElementIdToLong(vano.Id)));
                        // Remainder ids are stored as numbers in the record so the opening's
                        // restore can delete them.
                        registro.Piezas.Add(ModelExtensions.ElementIdToLong(ds.Id));
                    }
                    catch (Exception ex) { ErrorLogger.LogException(StringTable.GetString582(), StringTable.CachedText7995(), ex); }
                }
                try
                {
                    // The piece is deleted even if its remainder shape failed, but it is recorded
                    // only when the deletion succeeds, so a restore never re-places a brick that
                    // is still present.
                    doc.Delete(pieza.Id);
                    registro.Quitados.Add(quitado);
                }
                catch (Exception ex) { ErrorLogger.LogException(StringTable.GetString582(), StringTable.GetString712(), ex); }
            }

            foreach (var fi in ladrillos)
            {
                // The full instance transform (origin and three axes) is stored so the brick can
                // be placed back with the same orientation.
                var tr = fi.GetTransform();
                Quitar(fi, new LadrilloQuitado
                {
                    Tipo = ModelExtensions.ElementIdToLong(fi.Symbol.Id),
                    Origen = Pt(tr.Origin), EjeX = Pt(tr.BasisX), EjeY = Pt(tr.BasisY), EjeZ = Pt(tr.BasisZ)
                });
            }
            foreach (var ds in bordes)
            {
                // Edge shapes whose type and transform can't be parsed are skipped and never
                // deleted.
                var forma = BrickGeometry.ParseBrickShapeTransform(ds);
                if (!forma.HasValue) continue;
                var (tipo, tr) = forma.Value;
                Quitar(ds, new LadrilloQuitado
                {
                    Tipo = tipo, Borde = true,
                    Origen = Pt(tr.Origin), EjeX = Pt(tr.BasisX), EjeY = Pt(tr.BasisY), EjeZ = Pt(tr.BasisZ)
                });
            }
            // The record can be empty when nothing overlapped; it is still returned and stored for
            // the opening.
            return registro;
        }

        /// <summary>
        /// Deshace el corte de un vano: borra las piezas cortadas y vuelve a colocar los
        /// ladrillos quitados; después limpia solapes entre los recolocados.
        /// </summary>
        private static void RestaurarHueco(Document doc, Wall muro, RegistroVano registro, bool conAparejo)
        {
            // Only remainder ids that still resolve to a DirectShape with this add-in's
            // ApplicationId are deleted, so an id now used by another element is left alone.
            var piezas = registro.Piezas
                .Select(n => ElementIdConverter.ToElementId(n))
                .Where(id => doc.GetElement(id) is DirectShape ds && ds.ApplicationId == StringTable.GetString588())
                .ToList();
            if (piezas.Count > 0)
            {
                try { doc.Delete(piezas); }
                catch (Exception ex) { ErrorLogger.LogException(StringTable.GetString582(), StringTable.GetString720(), ex); }
            }
            // When nothing was removed, deleting the remainders is all the work.
            if (registro.Quitados.Count == 0) return;
            var nivel = doc.GetElement(muro.LevelId) as Level;
            var colocados = new List<ElementId>();
            var colocadores = new Dictionary<ElementId, FamilyPlacer>();
            foreach (var quitado in registro.Quitados)
            {
                // Removed bricks whose type no longer exists as a FamilySymbol are skipped.
                if (!(doc.GetElement(ElementIdConverter.ToElementId(quitado.Tipo)) is FamilySymbol simbolo)) continue;
                try
                {
                    // Edge pieces are rebuilt from the stored transform through BrickGeometry;
                    // they are not added to colocados, so the overlap cleanup never sees them.
                    if (quitado.Borde)
                    {
                        var tr = Transform.Identity;
                        tr.Origin = Xyz(quitado.Origen);
                        tr.BasisX = Xyz(quitado.EjeX);
                        tr.BasisY = Xyz(quitado.EjeY);
                        tr.BasisZ = Xyz(quitado.EjeZ);
                        BrickGeometry.PlaceBrickOnWall(doc, muro, simbolo, tr);
                        continue;
                    }
                    // One placer per symbol is created on first use and reused; if CreateOnLevel
                    // returns null, that null is cached and every brick of that type is skipped.
                    if (!colocadores.TryGetValue(simbolo.Id, out var colocador))
                        colocadores[simbolo.Id] = colocador = FamilyPlacer.CreateOnLevel(doc, simbolo, nivel);
                    var instancia = colocador?.PlaceInstanceOffset(Xyz(quitado.Origen), Xyz(quitado.EjeX), Xyz(quitado.EjeY), Xyz(quitado.EjeZ));
                    if (instancia != null) colocados.Add(instancia.Id);
                }
                catch (Exception ex) { ErrorLogger.LogException(StringTable.GetString582(), StringTable.GetString721(), ex); }
            }
            // Reference planes are cleared once per placer, after all bricks have been placed.
            foreach (var colocador in colocadores.Values) colocador?.ClearReferencePlanes();
            // The overlap cleanup runs only over the regular bricks just placed, with 0.88 when
            // the wall has an Aparejo and 0.6 otherwise.
            if (colocados.Count > 0) OverlapCleaner.RemoveOverlappingInstances(doc, colocados, conAparejo ? 0.88 : 0.6);
        }

        /// <summary>
        /// Extensión del vano sobre el eje del muro (tmin, tmax) y en altura (zmin, zmax).
        /// Usa la caja del elemento y, si la familia define ancho o alto, los ajusta a ellos.
        /// Null si no hay caja o la extensión es nula.
        /// </summary>
        internal static (double, double, double, double)? GetOpeningBounds(Document doc, Element vano, Line ejeLine)
        {
            // An opening without a model bounding box yields null.
            var bb = vano.get_BoundingBox(null);
            if (bb == null) return null;
            var origen = ejeLine.GetEndPoint(0);
            var dir = new XYZ(ejeLine.Direction.X, ejeLine.Direction.Y, 0).Normalize();
            // Proyección XY sobre el eje del muro
            double T(XYZ p) => (new XYZ(p.X, p.Y, 0) - new XYZ(origen.X, origen.Y, 0)).DotProduct(dir);
            // The four plan corners of the box are projected onto the axis; with the axis along X
            // from the origin and a box spanning X 2 to 5, tmin is 2 and tmax is 5.
            double tmin = double.MaxValue, tmax = double.MinValue;
            foreach (var tx in new[] { bb.Min.X, bb.Max.X })
                foreach (var ty in new[] { bb.Min.Y, bb.Max.Y })
                {
                    var t = T(new XYZ(tx, ty, 0));
                    tmin = Math.Min(tmin, t);
                    tmax = Math.Max(tmax, t);
                }
            var zMin = bb.Min.Z;
            var zMax = bb.Max.Z;
            if (vano is FamilyInstance fi && fi.Location is LocationPoint ubicacion)
            {
                var luz = LeerDimensionVano(fi, BuiltInParameter.FAMILY_ROUGH_WIDTH_PARAM, BuiltInParameter.DOOR_WIDTH,
                                            BuiltInParameter.WINDOW_WIDTH, BuiltInParameter.FAMILY_WIDTH_PARAM);
                var altura = LeerDimensionVano(fi, BuiltInParameter.FAMILY_ROUGH_HEIGHT_PARAM, BuiltInParameter.DOOR_HEIGHT,
                                               BuiltInParameter.WINDOW_HEIGHT, BuiltInParameter.FAMILY_HEIGHT_PARAM);
                // The family width replaces the box span only when it is positive and not wider
                // (within 1e-6) than the span, centred on the location point: location at t = 3.5
                // with width 2 gives 2.5 to 4.5.
                if (luz > 0 && luz < tmax - tmin + 1e-6)
                {
                    var tc = T(ubicacion.Point);
                    tmin = tc - luz / 2;
                    tmax = tc + luz / 2;
                }
                // The height sets the bottom to the higher of the box bottom and level elevation
                // plus base offset: level 0, offset 3 and box bottom 2.9 give zMin 3, and a height
                // of 7 then gives zMax 10.
                if (altura > 0 && altura < zMax - zMin + 1e-6)
                {
                    var cotaCero = (doc.GetElement(vano.LevelId) as Level)?.Elevation ?? zMin;
                    var offsetCero = vano.get_Parameter(BuiltInParameter.FAMILY_BASE_LEVEL_OFFSET_PARAM)?.AsDouble() ?? 0;
                    zMin = Math.Max(zMin, cotaCero + offsetCero);
                    zMax = zMin + altura;
                }
            }
            // Spans of 0.001 ft or less return null; the negated comparison also returns null when
            // a span is NaN.
            if (!(tmax - tmin > 0.001) || !(zMax - zMin > 0.001)) return null;
            return (tmin, tmax, zMin, zMax);
        }

        /// <summary>Primera dimensión positiva: la instancia manda y el tipo completa.</summary>
        private static double LeerDimensionVano(FamilyInstance vano, params BuiltInParameter[] parametros)
        {
            // Parameters are tried in the given order, each on the instance first and then on the
            // type; for example, no rough width anywhere but a door width of 3 on the type returns
            // 3.
            foreach (var p in parametros)
            {
                var valor = vano.get_Parameter(p)?.AsDouble() ?? 0;
                if (valor <= 0) valor = vano.Symbol?.get_Parameter(p)?.AsDouble() ?? 0;
                if (valor > 0) return valor;
            }
            return 0;
        }

        /// <summary>
        /// Sólidos reales del elemento. Aplana también los GeometryInstance (familias
        /// anidadas) y descarta los sólidos de volumen nulo.
        /// </summary>
        private static List<Solid> GeometriaSolids(Element e)
        {
            // Collects the solids of an element's geometry, recursing through nested instances.
            var lista = new List<Solid>();
            void Recorrer(GeometryElement geometria)
            {
                if (geometria == null) return;
                foreach (var obj in geometria)
                {
                    // Solids with volume of 1e-9 or less are ignored; GetInstanceGeometry returns
                    // nested geometry already placed in model coordinates.
                    if (obj is Solid solido && solido.Volume > 1e-9) lista.Add(solido);
                    else if (obj is GeometryInstance instancia) Recorrer(instancia.GetInstanceGeometry());
                }
            }
            // Fine detail is requested so the volumes and booleans use the full brick geometry.
            Recorrer(e.get_Geometry(new Options { DetailLevel = ViewDetailLevel.Fine }));
            return lista;
        }
        /// <summary>
        /// Convert between Revit XYZ and the Pt3 values stored in LadrilloQuitado records.
        /// </summary>
        private static Pt3 Pt(XYZ p) => new Pt3(p.X, p.Y, p.Z);
        private static XYZ Xyz(Pt3 p) => new XYZ(p.X, p.Y, p.Z);

        /// <summary>Updater: recalcula los cortes al mover el muro o un vano.</summary>
        private sealed class BrickUpdater : IUpdater
        {
            private readonly UpdaterId _id;
            /// <summary>
            /// Because Guia is fixed, every instance built for the same add-in reports the same
            /// updater id.
            /// </summary>
            public BrickUpdater(AddInId addinId) { _id = new UpdaterId(addinId, Guia); }
            public void Execute(UpdaterData data)
            {
                // Any error while processing is logged rather than propagated to Revit.
                try { Procesar(data.GetDocument(), data); }
                catch (Exception ex) { ErrorLogger.LogException(StringTable.GetString582(), StringTable.CachedText7990(), ex); }
            }
            public UpdaterId GetUpdaterId() => _id;
            /// <summary>
            /// Runs in the priority group for floors, roofs and structural walls.
            /// </summary>
            public ChangePriority GetChangePriority() => ChangePriority.FloorsRoofsStructuralWalls;
            public string GetUpdaterName() => StringTable.CachedText7991();
            public string GetAdditionalInformation() => StringTable.CachedText7992();
        }
    }
}

/*
 * Rebuilds, in the open project, the families that the package's elements use but the project
 * lacks, working from exported meshes, family definitions and source types. Preparar groups the
 * elements by source family name and calls Construir once per group. Construir builds the whole
 * family through ConstruirUna, then rebuilds as separate families any shapes that got no type.
 * ConstruirUna tries, in order: a beam or column section family, skipping fittings whose shape
 * varies per instance, the disk cache, the parametric builder, and finally a family of fused
 * free-form solids. Each successful route saves the .rfa under a hash-named cache path, loads it,
 * renames it and records in _simbolos the loaded symbol for each (shape, source type) pair.
 * Failures become messages in Detalle instead of exceptions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using Autodesk.Revit.DB;
using Evvilin.Core;
using Annotations;
using Diagnostics2;

namespace MelmeBex.Commands.PuenteVersiones
{
    /// <summary>
    /// Recreación de las familias que la versión destino no trae: paramétricas cuando la
    /// definición de origen lo permite, como familias de sección o con su geometría fundida
    /// (FreeFormElement), y sus tipos con los nombres de origen.
    /// </summary>
    internal sealed class PuenteFamilias
    {
        /// <summary>
        /// Project document that rebuilt families are loaded into. Every family is built in its own
        /// separate family document.
        /// </summary>
        private readonly Document _doc;
        private readonly Autodesk.Revit.ApplicationServices.Application _app;
        private readonly PaqueteModelo _paq;
        /// <summary>
        /// Source types keyed by type id. ConstruirUna and Registrar index it directly, so every
        /// element reaching them must have its TipoId here; the filter in Preparar guarantees that.
        /// </summary>
        private readonly Dictionary<long, TipoDto> _tipos;
        /// <summary>(GeoId, idTipoOrigen) → símbolo ya existente en el modelo</summary>
        private readonly Dictionary<(string, long), ElementId> _simbolos = new Dictionary<(string, long), ElementId>();

        /// <summary>
        /// Names of families loaded and registered by the parametric, free-form or cache routes.
        /// Section families never pass through Registrar and go to Nativas instead.
        /// </summary>
        public readonly HashSet<string> Reconstruidas = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Familias reconstruidas de forma paramétrica a partir de su definición de
        /// origen.</summary>
        public readonly HashSet<string> Parametricas = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Human-readable messages, one per problem or notable outcome, gathered for the caller.
        /// Nothing here is thrown.
        /// </summary>
        public readonly List<string> Detalle = new List<string>();
        /// <summary>Familias recreadas como familias de sección (viga o pilar) de esta versión</summary>
        public readonly HashSet<string> Nativas = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>Familias que no se separan en familias aparte por forma</summary>
        private readonly HashSet<string> _sinSeparar = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>Simetrías verticales de las familias reconstruidas (<see cref="MetaCache.Reflejos"/>)</summary>
        private readonly Dictionary<string, int> _reflejos = new Dictionary<string, int>();

        /// <summary>
        /// Only stores the references. No family is built until Preparar runs.
        /// </summary>
        public PuenteFamilias(Document doc, Autodesk.Revit.ApplicationServices.Application app,
            PaqueteModelo paq, Dictionary<long, TipoDto> tipos)
        {
            _doc = doc; _app = app; _paq = paq; _tipos = tipos;
        }

        /// <summary>
        /// Returns InvalidElementId when the pair was never matched: the family was not rebuilt, it
        /// became a section family, or that shape was discarded.
        /// </summary>
        public ElementId Simbolo(string geo, long tipo) =>
            _simbolos.TryGetValue((geo, tipo), out var id) ? id : ElementId.InvalidElementId;

        /// <summary>Simetrías verticales de una familia reconstruida (0/1): las halladas al
        /// construirla o, por defecto, el <see cref="ElementoDto.Espejada"/> de la instancia
        /// de origen.</summary>
        public int Reflejo(ElementoDto e)
        {
            // _reflejos is filled from the parametric builder's Simetrias or from a cache's
            // metadata, keyed by GeoId. Elements without a GeoId, or from families without
            // recorded values, fall back to the source instance's mirroring flag.
            if (e.GeoId != null && _reflejos.TryGetValue(e.GeoId, out var r)) return r;
            return e.Espejada ? 1 : 0;
        }

        /// <summary>
        /// Familias del paquete que la versión destino no trae (ni en sus comunes), construidas
        /// a partir de sus datos. <paramref name="disponibles"/> son las ya existentes en el
        /// modelo.
        /// </summary>
        public void Preparar(ISet<string> disponibles)
        {
            // Keeps only elements that have a mesh entry and a type with a non-empty family name.
            // It groups them by that name ignoring case, then drops groups the project already
            // has.
            var faltan = _paq.Elementos
                .Where(e => e.GeoId != null && _paq.Geometrias.ContainsKey(e.GeoId)
                            && _tipos.TryGetValue(e.TipoId, out var t) && !string.IsNullOrEmpty(t.Familia))
                .GroupBy(e => _tipos[e.TipoId].Familia, StringComparer.OrdinalIgnoreCase)
                .Where(g => !disponibles.Contains(g.Key))
                .ToList();
            // Nothing is missing, so the template search is skipped.
            if (faltan.Count == 0) return;

            var plantilla = BuscarPlantilla();
            if (plantilla == null)
            {
                Detalle.Add("No se encontró una plantilla de familia «Modelo genérico» en esta " +
                    "versión de Revit: las familias faltantes irán con su geometría exacta.");
                // Without a generic template no family is built, so no symbol is registered for
                // any missing family.
                return;
            }

            // One temporary shared-parameter file serves every family of this call and is disposed
            // when the loop ends.
            using var sp = new ArchivoCompartidoTemporal(_app);
            foreach (var g in faltan)
            {
                // Each family runs in its own try, so one failure does not stop the rest. The
                // error goes both to Detalle and to the error log.
                try { Construir(g.Key, g.ToList(), plantilla, sp); }
                catch (Exception ex)
                {
                    Detalle.Add($"Familia {g.Key}: {ex.Message}");
                    ErrorLogger.LogException("MelmeBex", "PuenteFamilias.Construir",
                        $"[Puente] {g.Key}: {ex.Message}", ex);
                }
            }
        }

        private string? BuscarPlantilla() => BuscarPlantilla(Plantillas);

        /// <summary>
        /// Looks only directly inside each folder, not recursively. Template names form the outer
        /// loop, so an earlier name in the list wins over any folder order. Folders are
        /// FamilyTemplatePath, every subfolder of its parent (the path itself included again), then
        /// the subfolders of the common-data template folder for this version. Returns the first
        /// existing file, or null.
        /// </summary>
        private string? BuscarPlantilla(IEnumerable<string> nombresPlantilla)
        {
            var carpetas = new List<string>();
            var ruta = _app.FamilyTemplatePath;
            if (!string.IsNullOrEmpty(ruta) && Directory.Exists(ruta))
            {
                carpetas.Add(ruta);
                var padre = Directory.GetParent(ruta);
                if (padre != null) carpetas.AddRange(padre.GetDirectories().Select(d => d.FullName));
            }
            // Only the subfolders of this common-data path are searched, not the folder itself.
            var comun = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "Autodesk", "RVT " + _app.VersionNumber, "Family Templates");
            if (Directory.Exists(comun)) carpetas.AddRange(Directory.GetDirectories(comun));

            foreach (var nombre in nombresPlantilla)
                foreach (var c in carpetas)
                {
                    var r = System.IO.Path.Combine(c, nombre);
                    if (File.Exists(r)) return r;
                }
            return null;
        }

        /// <summary>
        /// Example: a family with shapes A, B and C where only A got a registered symbol. B is
        /// rebuilt alone as "name - forma 1" and C as "name - forma 2". Numbering counts attempts,
        /// not successes.
        /// </summary>
        private void Construir(string nombre, List<ElementoDto> elementos, string plantilla,
            ArchivoCompartidoTemporal sp)
        {
            ConstruirUna(nombre, elementos, plantilla, sp);
            // Las familias que no se separan se quedan así. Del resto, las formas que no
            // cupieron en la familia se recrean como familias aparte «nombre - forma N».
            if (_sinSeparar.Contains(nombre)) return;
            // A family with a single shape has nothing left to split.
            var formas = elementos.Select(e => e.GeoId).Distinct().ToList();
            if (formas.Count < 2) return;
            // A shape is "plana" when none of its elements got a symbol from the first build. For
            // example, it was dropped because some of its meshes were rejected.
            var planas = formas.Where(g => !elementos.Any(e => e.GeoId == g
                                                               && _simbolos.ContainsKey((g, e.TipoId)))).ToList();
            if (planas.Count == 0) return;
            int i = 1; int recuperadas = 0;
            foreach (var g in planas)
            {
                var n = $"{nombre} - forma {i++}";
                try
                {
                    // The new name is looked up in Definiciones as well. When absent, the parent's
                    // definition still reaches the free-form route as defOrigen, so the part type
                    // and connectors carry over.
                    ConstruirUna(n, elementos.Where(e => e.GeoId == g).ToList(), plantilla, sp,
                        _paq.Definiciones.TryGetValue(nombre, out var dp) ? dp : null);
                }
                catch (Exception ex) { Detalle.Add($"Familia {n}: {ex.Message}"); }
                // A shape counts as recovered only if the separate build registered a symbol for
                // one of its elements.
                if (elementos.Any(e => e.GeoId == g && _simbolos.ContainsKey((g, e.TipoId)))) recuperadas++;
            }
            Detalle.Add($"Familia {nombre}: {planas.Count} formas no cabían en la familia; " +
                $"{recuperadas} se recrearon como familias aparte «{nombre} - forma N».");
        }

        /// <summary>
        /// Builds one family from the given elements and registers its symbols, or leaves them
        /// unregistered with a message in Detalle.
        /// </summary>
        private void ConstruirUna(string nombre, List<ElementoDto> elementos, string plantilla, ArchivoCompartidoTemporal sp,
            FamiliaDefDto? defOrigen = null)
        {
            // Variantes: (forma, tipo de origen). Varias formas comparten nombre de tipo cuando
            // los elementos son del mismo tipo estándar; se desambiguan con un sufijo.
            var variantes = elementos.Select(e => (e.GeoId, e.TipoId)).Distinct().ToList();
            // Nombre único de tipo por variante: cada forma acaba en su propio tipo aunque el
            // original tuviera tipos sin forma distinta.
            var nombres = new Dictionary<(string, long), string>();
            // Unique type names per variant. The first variant keeps the source type name; later
            // ones get a counter, e.g. two shapes of type "600x600" become "600x600" and "600x600
            // (2)". Comparison ignores case. usados also stops template types with the same name
            // from being deleted later.
            var usados = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var v in variantes)
            {
                var baseN = _tipos[v.Item2].Nombre;
                var n = baseN; int k = 2;
                while (!usados.Add(n)) n = $"{baseN} ({k++})";
                nombres[v] = n;
            }
            // Shapes in first-appearance order. Index k drives the parameter "forma k+1".
            var formas = variantes.Select(v => v.Item1).Distinct().ToList();

            // def stays null when the package has no definition under this name.
            _paq.Definiciones.TryGetValue(nombre, out var def);
            // The section route takes precedence and is final. Its family is never split, and it
            // never falls through to the parametric or free-form routes, even when it fails.
            if (PuenteSecciones.Aplica(def))
            {
                _sinSeparar.Add(nombre);
                // The "_s" suffix keeps the section cache file apart from a parametric or
                // free-form cache with the same signature.
                var rutaS = RutaCache(nombre, def, variantes, nombres).Replace(".rfa", "_s.rfa");
                if (DesdeCacheSeccion(nombre, rutaS)) return;
                // On failure the message says beam when the placement is CurveDrivenStructural and
                // column otherwise.
                if (!ConstruirSeccion(nombre, def, elementos, sp, rutaS))
                    Detalle.Add($"Familia {nombre}: no se pudo recrear como " +
                        $"{(def.Colocacion == "CurveDrivenStructural" ? "viga" : "pilar")} " +
                        "paramétrico; sus ejemplares van con su geometría exacta.");
                return;
            }

            // Uniones con más variantes que tipos de origen (más uno): su forma depende de cada
            // ejemplar. Sus ejemplares van con su geometría exacta y su categoría intacta.
            if (Uniones.Contains(elementos[0].CategoriaId)
                && variantes.Count > variantes.Select(v => v.Item2).Distinct().Count() + 1)
            {
                // Reached when a fitting has more variants than distinct source types plus one.
                // Example: 2 types and 4 variants gives 4 > 3, so it is skipped; 3 variants would
                // still be built.
                _sinSeparar.Add(nombre);
                Detalle.Add($"Familia {nombre}: unión cuya forma depende de cada ejemplar ({variantes.Count} " +
                    "formas distintas); va con su geometría exacta y su categoría, sin tipos repetidos.");
                return;
            }

            // Reconstrucción paramétrica con la definición de la familia de origen; si no queda
            // idéntica, se recrea con su geometría fundida.
            var decantable = def != null && PuenteConstructorParametrico.Soportada(def);
            // Any element whose Transformacion[11] differs from 1 by more than 1e-6 makes the
            // family work-plane based (EnPlanoDeTrabajo). Elements without a transform never
            // trigger it.
            var inSitu = elementos.Any(e => e.Transformacion != null &&
                                            Math.Abs(e.Transformacion[11] - 1.0) > 1e-6);
            // The same path is the save target for both the parametric and the free-form routes.
            var rutaFamilia = RutaCache(nombre, def, variantes, nombres);
            // The cache is checked before the parametric attempt. A cached parametric family is
            // reused with its parametric flag read from the metadata.
            if (DesdeCache(nombre, rutaFamilia, variantes, nombres)) return;

            // Tried only when the builder supports the definition. A false result falls through to
            // the free-form route below.
            if (decantable && IntentarParametrica(nombre, def!, elementos, variantes, plantilla, sp, rutaFamilia))
                return;

            // Free-form route. fdoc is set to null once GuardarYCargar has closed it, so finally
            // does not close it twice.
            Document? fdoc = _app.NewFamilyDocument(plantilla);
            try
            {
                var conForma = new HashSet<string>();
                bool sinEstandar = false;
                using (var tx = new Transaction(fdoc, "Evvilin: familia " + nombre))
                {
                    // Failures are handled by the silencer and cleared on rollback, so the
                    // transaction never stops for a dialog.
                    var fho = tx.GetFailureHandlingOptions();
                    fho.SetFailuresPreprocessor(new SilenciadorFamilia());
                    fho.SetClearAfterRollback(true);
                    tx.SetFailureHandlingOptions(fho);
                    tx.Start();
                    // Ejemplares inclinados: familia basada en plano de trabajo y no siempre vertical.
                    if (inSitu) EnPlanoDeTrabajo(fdoc);

                    // The first element's category applies to the whole family.
                    if (!AsignarCategoria(fdoc, elementos[0].CategoriaId))
                    {
                        // La categoría del original no admite familias cargables: los modelos
                        // in situ siguen en «Modelos genéricos»; el resto va con su geometría exacta.
                        if (!elementos.All(e => e.EnSitio))
                        {
                            // At least one element is not in-place. Rolling back discards the
                            // transaction, and the return passes through finally, which closes the
                            // unsaved document.
                            Detalle.Add($"Familia {nombre}: su categoría no admite familias cargables; " +
                                "va con su geometría exacta y su categoría.");
                            tx.RollBack();
                            return;
                        }
                        // Every element is in-place, so the family keeps the template's generic
                        // category. The flag only changes the final message.
                        sinEstandar = true;
                    }

                    var fm = fdoc.FamilyManager;
                    // Captured before any new type is added, so only the template's own types are
                    // deleted later.
                    var plantillaTipos = fm.Types.Cast<FamilyType>().Select(x => x.Name).ToList();

                    var materiales = new Dictionary<string, ElementId>(StringComparer.OrdinalIgnoreCase);
                    // With several shapes, all of them live in one family, and each is shown or
                    // hidden by its own Yes/No type parameter. With one shape no parameter is
                    // added.
                    var comparten = formas.Count > 1;
                    // forma → parámetro Sí/No «Evvilin forma N» que la muestra
                    var valorForma = new Dictionary<string, FamilyParameter?>();
                    for (int k = 0; k < formas.Count; k++)
                    {
                        FamilyParameter? fp = comparten
                            ? AgregarSiNo(fm, $"Evvilin forma {k + 1}") : null;
                        // Counts the pieces of this shape that ended up in the family, fused or as
                        // a DirectShape.
                        int fundidas = 0;

                        var rechazadas = new List<MallaDto>();
                        var creadas = new List<ElementId>();
                        foreach (var m in _paq.Geometrias[formas[k]])
                        {
                            // Resolved per mesh through the per-document material dictionary, so a
                            // name is looked up or created once.
                            var mat = Material(fdoc, m.Material, materiales);
                            // El material se fija a la forma fundida (no en cada cara triangulada).
                            var solido = PuenteGeometria.Solido(m, ElementId.InvalidElementId);
                            // A mesh that PuenteGeometria cannot turn into a solid is set aside
                            // for the fallback below.
                            if (solido is null) { rechazadas.Add(m); continue; }
                            FreeFormElement? fundida;
                            // Creation can throw for a solid the family rejects. The exception is
                            // logged and the mesh set aside.
                            try { fundida = FreeFormElement.Create(fdoc, solido); }
                            catch (Exception ex)
                            { ErrorLogger.LogException("MelmeBex", "PuenteFamilias.FormaLibre", ex); rechazadas.Add(m); continue; }
                            fundidas++; creadas.Add(fundida.Id);
                            // The material is set only when a name was given and resolved.
                            if (mat != ElementId.InvalidElementId)
                            { var pm = fundida.get_Parameter(BuiltInParameter.MATERIAL_ID_PARAM); pm?.Set(mat); }
                            // Binding visibility to the shape's parameter lets each type show just
                            // its own shape.
                            if (fp != null)
                                fm.AssociateElementParameterToFamilyParameter(
                                    fundida.get_Parameter(BuiltInParameter.IS_VISIBLE_PARAM), fp);
                        }

                        // Las piezas que Revit no admite como sólido: con varias formas, la forma
                        // se descarta entera; con una sola, van a una forma directa (DirectShape)
                        // teselada.
                        if (rechazadas.Count > 0)
                        {
                            // With shared shapes, a shape missing any piece is removed whole,
                            // including pieces already created. It never reaches conForma, so its
                            // variants get no type and Construir can rebuild it separately.
                            if (comparten)
                            {
                                if (creadas.Count > 0) fdoc.Delete(creadas);
                                continue;
                            }
                            else
                            {
                                // With a single shape, the pieces that did fuse stay, and all
                                // rejected meshes go into one tessellated DirectShape.
                                var tsb = new TessellatedShapeBuilder();
                                int triangulosTSB = 0;
                                foreach (var m in rechazadas)
                                {
                                    var tris = PuenteGeometria.Triangulos(m);
                                    if (tris.Count == 0) continue;
                                    var mat = Material(fdoc, m.Material, materiales);
                                    // Each mesh is one connected face set. Meshes with no
                                    // triangles are skipped.
                                    tsb.OpenConnectedFaceSet(false);
                                    foreach (var t in tris)
                                        tsb.AddFace(new TessellatedFace(t, mat));
                                    tsb.CloseConnectedFaceSet();
                                    triangulosTSB += tris.Count;
                                }
                                if (triangulosTSB > 0)
                                {
                                    // Asks for a solid, but the Salvage fallback still yields
                                    // geometry when the faces do not close.
                                    tsb.Target = TessellatedShapeBuilderTarget.Solid;
                                    tsb.Fallback = TessellatedShapeBuilderFallback.Salvage;
                                    tsb.Build();
                                    // The DirectShape always uses the generic model category,
                                    // whatever the family's category.
                                    var ds = DirectShape.CreateElement(fdoc,
                                        new ElementId(BuiltInCategory.OST_GenericModel));
                                    ds.SetShape(tsb.GetBuildResult().GetGeometricalObjects());
                                    // The whole DirectShape counts as one piece. With no triangles
                                    // at all, the shape may still end with zero pieces.
                                    fundidas++;
                                }
                            }
                        }
                        // Only shapes with at least one piece get types. Their parameter is null
                        // when the family has one shape.
                        if (fundidas > 0) { conForma.Add(formas[k]); valorForma[formas[k]] = fp; }
                    }

                    // No shape was usable, so everything is rolled back. The message is added only
                    // for single-shape families.
                    if (conForma.Count == 0)
                    {
                        if (formas.Count == 1)
                            Detalle.Add($"Familia {nombre}: Revit no aceptó ninguna de sus piezas como sólido; " +
                                "sus ejemplares van con su geometría exacta.");
                        tx.RollBack(); return;
                    }

                    // Parámetros compartidos (y/o integrados) usados por los elementos
                    Parametros(fm, elementos, sp);

                    // Tipo de pieza y conectores de la familia de origen.
                    var defPuente = def ?? defOrigen;
                    // Uses this family's definition or, for a split shape, the parent's. Connector
                    // or part-type errors are logged but do not abort the family.
                    if (defPuente != null)
                    {
                        try
                        {
                            PuenteConectores.TipoPieza(fdoc, defPuente.TipoPieza);
                            PuenteConectores.Crear(fdoc, defPuente.Conectores,
                                new PuenteEscrituraParametros(fdoc, _app, _paq.VersionOrigen));
                        }
                        catch (Exception ex)
                        { ErrorLogger.LogException("MelmeBex", "PuenteFamilias.Conectores", ex); }
                    }

                    // One type per surviving variant. Example: shapes A and B, variant (B, t) gets
                    // "forma 1" = 0 and "forma 2" = 1. Template types whose names no variant
                    // reused are deleted afterwards.
                    foreach (var v in variantes.Where(v => conForma.Contains(v.Item1)))
                    {
                        // NewType makes the new type current, so the Set calls below write that
                        // type's values.
                        fm.CurrentType = fm.NewType(nombres[v]);
                        foreach (var kv in valorForma)
                            if (kv.Value != null) fm.Set(kv.Value, kv.Key == v.Item1 ? 1 : 0);
                    }
                    // Fuera el tipo «genérico» de la plantilla.
                    foreach (var x in fm.Types.Cast<FamilyType>().Where(x => plantillaTipos.Contains(x.Name) && !usados.Contains(x.Name)).ToList())
                    { try { fm.CurrentType = x; fm.DeleteCurrentType(); } catch(Exception ex) { ErrorLogger.LogException("MelmeBex", "PuenteFamilias.TipoPlantilla", ex); } }

                    // A commit that does not end Committed returns without saving. finally then
                    // closes the document.
                    if (tx.Commit() != TransactionStatus.Committed)
                    { Detalle.Add($"Familia {nombre}: Revit no aceptó su geometría; sus ejemplares van con su geometría exacta."); return; }
                }

                // GuardarYCargar closes fdoc itself, so the variable is cleared at once.
                var familia = GuardarYCargar(fdoc, nombre, rutaFamilia);
                fdoc = null;
                if (familia == null)
                {
                    Detalle.Add($"Familia {nombre}: Revit no cargó la familia recreada; sus ejemplares van con su geometría exacta.");
                    return;
                }
                // Metadata marks the cache file as non-parametric, with no symmetries.
                EscribirMeta(rutaFamilia, false);
                // Matches symbols against the unique variant names built above.
                Registrar(nombre, familia, variantes, nombres, false);
                if (elementos.All(e => e.EnSitio))
                    Detalle.Add($"Modelo in situ {nombre}: recreado como familia editable con sus piezas como " +
                        $"forma libre (no se reconoció ninguna extrusión){(sinEstandar ? "; su categoría no admite familias cargables y queda en «Modelos genéricos»." : ".")}");
            }
            finally
            {
                // Closes the family document only on paths that never handed it to GuardarYCargar.
                try { fdoc?.Close(false); } catch(Exception ex) { ErrorLogger.LogException("MelmeBex", "PuenteFamilias.Cerrar", ex); }
            }
        }

        /// <summary>
        /// Builds with the templates PuenteSecciones chooses for the definition, saves to the "_s"
        /// cache path and adds the family to Nativas. No symbols are registered in _simbolos, so
        /// Simbolo stays invalid for these elements.
        /// </summary>
        private bool ConstruirSeccion(string nombre, FamiliaDefDto def, List<ElementoDto> elementos,
            ArchivoCompartidoTemporal sp, string cache)
        {
            // Returns false with a message when no section template exists.
            var plantilla = BuscarPlantilla(PuenteSecciones.Plantillas(def));
            if (plantilla == null)
            {
                Detalle.Add($"Familia {nombre}: no se encontró la plantilla de familia de su tipo en esta versión.");
                return false;
            }
            Document? fdoc = null;
            try
            {
                fdoc = _app.NewFamilyDocument(plantilla);
                var materiales = new Dictionary<string, ElementId>(StringComparer.OrdinalIgnoreCase);
                // PuenteSecciones gets a material callback bound to this document's own material
                // dictionary.
                var s = new PuenteSecciones(_app, _paq, _tipos, sp, (d, n) => Material(d, n, materiales));
                if (!s.Construir(fdoc, def, elementos))
                {
                    Detalle.Add($"Familia {nombre}: {s.Motivo}.");
                    return false;
                }
                var familia = GuardarYCargar(fdoc, nombre, cache);
                fdoc = null;
                if (familia == null) return false;
                // Writes the marker file whose presence DesdeCacheSeccion requires. If the write
                // fails, only a log entry is made, and later runs rebuild instead of reusing the
                // file.
                try { File.WriteAllText(cache + ".json", "{\"Seccion\":true}"); }
                catch (Exception ex) { ErrorLogger.LogException("MelmeBex", "PuenteFamilias.MetaSeccion", ex); }
                Nativas.Add(nombre);
                return true;
            }
            catch (Exception ex)
            {
                Detalle.Add($"Familia {nombre} (sección): {ex.Message}");
                return false;
            }
            finally
            {
                try { fdoc?.Close(false); } catch(Exception ex) { ErrorLogger.LogException("MelmeBex", "PuenteFamilias.CerrarSeccion", ex); }
            }
        }

        /// <summary>
        /// Only checks that both files exist; the marker's content is never read.
        /// </summary>
        private bool DesdeCacheSeccion(string nombre, string rfa)
        {
            try
            {
                if (!File.Exists(rfa) || !File.Exists(rfa + ".json")) return false;
                var familia = CargarArchivo(_doc, rfa);
                if (familia == null) return false;
                // Renames the family from its hash file name back to the source family name.
                Renombrar(familia, nombre);
                Nativas.Add(nombre);
                return true;
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException("MelmeBex", "PuenteFamilias.CacheSeccion", ex);
                return false;
            }
        }

        /// <summary>Ruta de la caché: depende de los datos del origen (definición y variantes),
        /// para que una caché de otra familia con el mismo nombre no se reutilice.</summary>
        private string RutaCache(string nombre, FamiliaDefDto? def,
            List<(string, long)> variantes, Dictionary<(string, long), string> nombres)
        {
            // Signature: name, serialized definition, and every variant as "shape/unique type
            // name", plus a fixed trailing tag. Any change in these gives a new path. Changing the
            // tag makes every existing cache path unreachable.
            var firma = nombre + "|" + (def == null ? "" : JsonSerializer.Serialize(def)) + "|" +
                string.Join(";", variantes.Select(v => v.Item1 + "/" + nombres[v])) + "|f12";
            // Keeps the first 32 hex characters of the SHA-256 hash. Files sit in a folder per
            // version number.
            var h = HashUtil.ToHexString(HashUtil.ComputeSha256(Encoding.UTF8.GetBytes(firma))).Substring(0, 32);
            return System.IO.Path.Combine(PuenteAutomatico.Carpeta, "Familias", _app.VersionNumber, h + ".rfa");
        }

        /// <summary>Metadatos de una familia guardada en la caché (campos opcionales: las cachés
        /// anteriores siguen leyéndose) y, ya conocidas, sus simetrías verticales.</summary>
        private sealed class MetaCache
        {
            /// <summary>
            /// A metadata file without this field reads as false, i.e. non-parametric.
            /// </summary>
            public bool Parametrica { get; set; }
            public Dictionary<string, int> Reflejos { get; set; } = new Dictionary<string, int>();
        }

        /// <summary>
        /// The .json sits next to the .rfa. If the write fails, only a log entry is made, and
        /// DesdeCache later ignores that .rfa because its metadata is missing.
        /// </summary>
        private static void EscribirMeta(string rfa, bool parametrica, Dictionary<string, int>? reflejos = null)
        {
            try
            {
                var meta = new MetaCache { Parametrica = parametrica, Reflejos = reflejos ?? new Dictionary<string, int>() };
                File.WriteAllText(rfa + ".json", JsonSerializer.Serialize(meta));
            }
            catch (Exception ex) { ErrorLogger.LogException("MelmeBex", "PuenteFamilias.Meta", ex); }
        }

        /// <summary>Reutiliza una familia ya reconstruida de la caché: cargar el .rfa aporta sus
        /// tipos sin recrearlos.</summary>
        private bool DesdeCache(string nombre, string rfa, List<(string, long)> variantes,
            Dictionary<(string, long), string> nombres)
        {
            try
            {
                if (!File.Exists(rfa) || !File.Exists(rfa + ".json")) return false;
                // Empty or null JSON falls back to default metadata.
                var meta = JsonSerializer.Deserialize<MetaCache>(File.ReadAllText(rfa + ".json")) ?? new MetaCache();
                bool parametrica = meta.Parametrica;
                var familia = CargarArchivo(_doc, rfa);
                if (familia == null) return false;
                // Restores symmetries before registering, so Reflejo works for cached families
                // too.
                foreach (var kv in meta.Reflejos) _reflejos[kv.Key] = kv.Value;
                Renombrar(familia, nombre);
                Registrar(nombre, familia, variantes, nombres, parametrica);
                return true;
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException("MelmeBex", "PuenteFamilias.Cache", ex);
                return false;
            }
        }

        /// <summary>Empareja cada variante con sus símbolos recién cargados.</summary>
        private void Registrar(string nombre, Family familia, List<(string, long)> variantes,
            Dictionary<(string, long), string> nombres, bool parametrica)
        {
            // Adds the name to Reconstruidas even if no symbol matches below.
            Reconstruidas.Add(nombre);
            if (parametrica) Parametricas.Add(nombre);
            // Count before matching, used to detect that nothing was registered.
            int antes = _simbolos.Count;
            foreach (ElementId sid in familia.GetFamilySymbolIds())
            {
                // Ids that do not resolve to a FamilySymbol are skipped.
                if (_doc.GetElement(sid) is not FamilySymbol sym) continue;
                foreach (var v in variantes)
                {
                    // Familias paramétricas: cada símbolo lleva el nombre del tipo de origen.
                    // El resto va con el nombre único de su variante.
                    var esperado = parametrica
                        ? (string.IsNullOrWhiteSpace(_tipos[v.Item2].Nombre) ? nombre : _tipos[v.Item2].Nombre)
                        : nombres[v];
                    // Case-insensitive match. In parametric mode, variants sharing a source type
                    // name all map to that one symbol.
                    if (string.Equals(esperado, sym.Name, StringComparison.OrdinalIgnoreCase))
                        _simbolos[v] = sid;
                }
            }
            // Familia cargada sin ningún tipo que coincida con el origen: queda constancia en el
            // diagnóstico.
            if (_simbolos.Count == antes && variantes.Count > 0 && familia.GetFamilySymbolIds().Count > 0)
                Detalle.Add($"Familia {nombre}: se cargó pero ninguno de sus tipos coincide con el " +
                    "origen; sus ejemplares van con su geometría exacta.");
        }

        /// <summary>Renombrado al reutilizar (el nombre es estable; la ruta no).</summary>
        private void Renombrar(Family familia, string nombre)
        {
            // The loaded family takes its name from the hash-based file name, hence the rename.
            // This comparison is case-sensitive.
            if (familia.Name == nombre) return;
            using var tx = new Transaction(_doc, "Evvilin: nombre de " + nombre);
            var fho = tx.GetFailureHandlingOptions();
            fho.SetFailuresPreprocessor(new SilenciadorFamilia());
            tx.SetFailureHandlingOptions(fho);
            tx.Start();
            // A failed rename is rolled back and logged, and the family keeps its file name.
            try { familia.Name = nombre; tx.Commit(); }
            catch (Exception ex) { tx.RollBack(); ErrorLogger.LogException("MelmeBex", "PuenteFamilias.Nombre", ex); }
        }

        private Family? GuardarYCargar(Document fdoc, string nombre, string ruta)
        {
            // Creates the per-version cache folder on first use.
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(ruta)!);
            // Overwrites any stale file at the same hash path.
            fdoc.SaveAs(ruta, new SaveAsOptions { OverwriteExistingFile = true });
            // fdoc is closed here, so callers must not touch it afterwards.
            fdoc.Close(false);
            var familia = CargarArchivo(_doc, ruta);
            if (familia != null) Renombrar(familia, nombre);
            return familia;
        }

        /// <summary>
        /// Carga un .rfa en el proyecto desde dentro o fuera de una transacción: si el
        /// documento ya es modificable se carga directamente; si no, en una transacción propia
        /// con su opción de fallos.
        /// </summary>
        internal static Family? CargarArchivo(Document doc, string ruta)
        {
            // Already inside an open transaction, so the family is loaded directly with no
            // transaction of its own.
            if (doc.IsModifiable)
                return doc.LoadFamily(ruta, out var fam) ? fam : null;
            using var tx = new Transaction(doc, "Evvilin: cargar familia");
            var fho = tx.GetFailureHandlingOptions();
            fho.SetFailuresPreprocessor(new SilenciadorFamilia());
            tx.SetFailureHandlingOptions(fho);
            tx.Start();
            try
            {
                // A false result or a null family rolls back and returns null.
                if (!doc.LoadFamily(ruta, out var fam) || fam == null)
                { tx.RollBack(); return null; }
                var st = tx.Commit();
                // Returns the family only when the commit succeeded and the object is still valid.
                return (st == TransactionStatus.Committed && fam.IsValidObject) ? fam : null;
            }
            catch (Exception ex)
            {
                // Rolls back only a transaction still open. The failure is logged and null
                // returned.
                if (tx.HasStarted() && !tx.HasEnded()) tx.RollBack();
                ErrorLogger.LogException("MelmeBex", "PuenteFamilias.Cargar",
                    $"[Puente] {System.IO.Path.GetFileName(ruta)}: {ex.Message}", ex);
                return null;
            }
        }

        /// <summary>
        /// Intenta la reconstrucción paramétrica: primero con restricciones y, si falla su
        /// comprobación, sin ellas. Devuelve true si se cargó y se registró; false para
        /// reintentar por la ruta clásica.
        /// </summary>
        private bool IntentarParametrica(string nombre, FamiliaDefDto def, List<ElementoDto> elementos,
            List<(string, long)> variantes, string plantilla, ArchivoCompartidoTemporal sp, string cache)
        {
            Document? fdoc = null;
            try
            {
                // Same tilt test as in ConstruirUna. It makes the builder force a plane-based
                // family.
                var inclinada = elementos.Any(e => e.Transformacion != null &&
                                                   Math.Abs(e.Transformacion[11] - 1.0) > 1e-6);
                // One entry per variant: a representative element (always present, since variants
                // come from elements), the shape id, and the source type name, or the family name
                // when that is blank.
                var tipos = variantes.Select(v => (
                        elementos.First(e => e.GeoId == v.Item1 && e.TipoId == v.Item2),
                        v.Item1,
                        string.IsNullOrWhiteSpace(_tipos[v.Item2].Nombre) ? nombre : _tipos[v.Item2].Nombre))
                    .ToList();
                PuenteConstructorParametrico? constructor = null;
                var motivoConRestricciones = "";
                bool construida = false;
                // At most two attempts, each on a fresh family document with its own material
                // dictionary: first with constraints, then without.
                foreach (var sinRestricciones in new[] { false, true })
                {
                    fdoc = _app.NewFamilyDocument(plantilla);
                    var materiales = new Dictionary<string, ElementId>(StringComparer.OrdinalIgnoreCase);
                    constructor = new PuenteConstructorParametrico(_app, _paq, sp, (d, n) => Material(d, n, materiales))
                    {
                        ForzarPlano = inclinada,
                        SinRestricciones = sinRestricciones
                    };
                    if (constructor.Construir(fdoc, def, tipos))
                    {
                        construida = true;
                        break;
                    }
                    try { fdoc.Close(false); }
                    catch (Exception ex) { ErrorLogger.LogException("MelmeBex", "PuenteFamilias.CerrarIntento", ex); }
                    fdoc = null;
                    // Keeps the constrained attempt's reason for the messages below.
                    if (!sinRestricciones) motivoConRestricciones = constructor.Motivo;
                    // Retries without constraints only when the first attempt failed at the
                    // "comprobar" stage. Any other failing stage gives up.
                    if (constructor.Etapa != "comprobar") break;
                }

                // Neither attempt produced a document. When the unconstrained one ran, both
                // reasons are reported.
                if (!(construida && constructor != null) || fdoc == null)
                {
                    var motivo = constructor == null ? "" : constructor.Motivo;
                    if (constructor != null && constructor.SinRestricciones)
                        motivo = $"con restricciones: {motivoConRestricciones}; sin ellas: {constructor.Motivo}";
                    Detalle.Add($"Familia {nombre}: la versión paramétrica no quedó idéntica ({motivo}); " +
                        "se recrea con su geometría exacta.");
                    return false;
                }

                if (constructor.SinRestricciones)
                    Detalle.Add($"Familia {nombre}: recreada con sus formas reales, parámetros y tipos, pero sin " +
                        $"las restricciones que mueven la geometría (con ellas: {motivoConRestricciones}).");
                // Reports how many of the definition's shapes the builder replaced by fixed
                // pieces.
                if (constructor.Sustituidas > 0)
                    Detalle.Add($"Familia {nombre}: {constructor.Sustituidas} de sus {def.Formas.Count} formas van " +
                        "como pieza fija con su geometría exacta (Revit no las recreó como forma real); el resto son formas reales.");
                if (def.EnSitio)
                {
                    // Example: 5 shapes, 1 Static and 1 substituted, give 5 - 1 - 1 = 3 extrusions
                    // and 2 free-form pieces.
                    int extrusiones = def.Formas.Count(f => f.Tipo != "Static") - constructor.Sustituidas;
                    var categoria = fdoc.OwnerFamily.FamilyCategory;
                    long? categoriaId = categoria == null ? (long?)null : ModelExtensions.ElementIdToLong(categoria.Id);
                    // A family category differing from the source's is reported as left in generic
                    // models.
                    bool generica = categoriaId != def.CategoriaId;
                    Detalle.Add($"Modelo in situ {nombre}: recreado como familia editable ({extrusiones} extrusiones " +
                        $"con su boceto, {def.Formas.Count - extrusiones} piezas de forma libre)" +
                        (generica ? "; su categoría no admite familias cargables y queda en «Modelos genéricos»." : "."));
                }

                var familia = GuardarYCargar(fdoc, nombre, cache);
                fdoc = null;
                if (familia == null) return false;
                // The builder's symmetries go both into the cache metadata and into _reflejos.
                EscribirMeta(cache, true, constructor.Simetrias);
                foreach (var kv in constructor.Simetrias) _reflejos[kv.Key] = kv.Value;
                // Parametric matching uses source type names, so no unique-name map is needed.
                Registrar(nombre, familia, variantes, new Dictionary<(string, long), string>(), true);
                return true;
            }
            catch (Exception ex)
            {
                Detalle.Add($"Familia {nombre} (paramétrica): {ex.Message}");
                return false;
            }
            finally
            {
                try { fdoc?.Close(false); } catch (Exception ex) { ErrorLogger.LogException("MelmeBex", "PuenteFamilias.CerrarParametrica", ex); }
            }
        }

        /// <summary>Nombre seguro para archivo de una familia.</summary>
        private static string NombreArchivo(string nombre)
        {
            // Replaces invalid file-name characters with '_' and trims the result. If nothing is
            // left, it returns "Familia".
            char[] invalidos = System.IO.Path.GetInvalidFileNameChars();
            var buf = new string(nombre.Select(c => Array.IndexOf(invalidos, c) >= 0 ? '_' : c).ToArray()).Trim();
            return buf.Length == 0 ? "Familia" : buf;
        }

        /// <summary>
        /// Material por nombre en el documento de familia; si no existe se crea con el color y
        /// la transparencia del material de origen.
        /// </summary>
        private ElementId Material(Document fdoc, string? nombre, Dictionary<string, ElementId> cache)
        {
            // No material name gives InvalidElementId, so callers leave the material unset.
            if (string.IsNullOrEmpty(nombre)) return ElementId.InvalidElementId;
            // Per-document cache: callers pass a new dictionary for each family document.
            if (cache.TryGetValue(nombre, out var id)) return id;
            // Finds an existing material by name, ignoring case.
            var existente = new FilteredElementCollector(fdoc).OfClass(typeof(Autodesk.Revit.DB.Material))
                .FirstOrDefault(m => string.Equals(m.Name, nombre, StringComparison.OrdinalIgnoreCase));
            // A new material is named by Nombres.Limpio, but the dictionary keeps the original
            // name as its key.
            id = existente?.Id ?? Autodesk.Revit.DB.Material.Create(fdoc, Nombres.Limpio(nombre));
            // Material recién creado: lo rellenamos con los datos de origen. Uno existente se
            // respeta.
            if (existente == null && fdoc.GetElement(id) is Autodesk.Revit.DB.Material mat)
            {
                // Source lookup here is an exact, case-sensitive name match. If nothing matches,
                // the new material keeps its default appearance.
                var src = _paq.Materiales.FirstOrDefault(x => x.Nombre == nombre);
                if (src != null)
                {
                    mat.Color = new Color(src.R, src.G, src.B);
                    mat.Transparency = src.Transparencia;
                }
            }
            cache[nombre] = id;
            return id;
        }

        /// <summary>
        /// Familia basada en plano de trabajo y no siempre vertical, para ejemplares inclinados.
        /// </summary>
        internal static void EnPlanoDeTrabajo(Document fdoc)
        {
            // Two settings: work-plane based on, always vertical off.
            foreach (var (bip, valor) in new (BuiltInParameter, int)[]
            { (BuiltInParameter.FAMILY_WORK_PLANE_BASED, 1), (BuiltInParameter.FAMILY_ALWAYS_VERTICAL, 0) })
            {
                try
                {
                    var p = fdoc.OwnerFamily.get_Parameter(bip);
                    // Skipped when the parameter is absent or read-only. An error on one is logged
                    // and the other is still tried.
                    if (p != null && !p.IsReadOnly) p.Set(valor);
                }
                catch (Exception ex) { ErrorLogger.LogException("MelmeBex", "PuenteFamilias.Plano", ex); }
            }
        }

        /// <summary>
        /// Asigna la categoría del original. Devuelve false si la familia no la admite.
        /// </summary>
        internal static bool AsignarCategoria(Document fdoc, int categoriaId)
        {
            // Generic model needs no change and always succeeds.
            if (categoriaId == (int)BuiltInCategory.OST_GenericModel) return true;
            try
            {
                // The id is cast to a built-in category. An unknown category returns false.
                var cat = Category.GetCategory(fdoc, (BuiltInCategory)categoriaId);
                if (cat == null) return false;
                // Assigning a category that loadable families cannot use throws, which also gives
                // false.
                fdoc.OwnerFamily.FamilyCategory = cat;
                return true;
            }
            catch (Exception ex) { ErrorLogger.LogException("MelmeBex", "PuenteFamilias.Categoria", ex); return false; }
        }

        /// <summary>Parámetro Sí/No de visibilidad de una forma.</summary>
        private static FamilyParameter AgregarSiNo(FamilyManager fm, string nombre)
        {
            // A type parameter, not an instance one, so each type can carry its own shape value.
            // It is grouped under Visibility.
            return fm.AddParameter(nombre, GroupTypeId.Visibility, SpecTypeId.Boolean.YesNo, false);
        }

        /// <summary>
        /// Parámetros de la familia: los de ejemplar y de tipo del origen que no son integrados,
        /// y los integrados escribibles con valor numérico que la plantilla no trae.
        /// </summary>
        private void Parametros(FamilyManager fm, List<ElementoDto> elementos, ArchivoCompartidoTemporal sp)
        {
            // Name to (parameter, instance flag). The first occurrence wins, and instance
            // parameters are gathered before type parameters.
            var todos = new Dictionary<string, (ParamDto P, bool Inst)>(StringComparer.OrdinalIgnoreCase);
            foreach (var e in elementos)
                foreach (var p in e.Parametros.Where(x => x.IsUnbound && !x.BuiltInId.HasValue))
                    if (!todos.ContainsKey(p.Name)) todos[p.Name] = (p, true);
            foreach (var tipoId in elementos.Select(e => e.TipoId).Distinct())
                if (_tipos.TryGetValue(tipoId, out var td))
                    foreach (var p in td.Parametros.Where(x => x.IsUnbound && !x.BuiltInId.HasValue))
                        if (!todos.ContainsKey(p.Name)) todos[p.Name] = (p, false);
            // Integrados escribibles con valor numérico que la plantilla no trae.
            foreach (var tipoId in elementos.Select(e => e.TipoId).Distinct())
                if (_tipos.TryGetValue(tipoId, out var td))
                    foreach (var p in td.Parametros.Where(x => x.BuiltInId.HasValue && !x.IsReadOnly
                                                               && x.StorageCode == "D" && x.DoubleValue.HasValue))
                    {
                        // Names already gathered are not overridden by built-ins.
                        if (todos.ContainsKey(p.Name)) continue;
                        FamilyParameter? existente = null;
                        // Looks up the built-in in the family. An exception is logged and treated
                        // as not found.
                        try { existente = fm.get_Parameter((BuiltInParameter)p.BuiltInId!.Value); }
                        catch (Exception ex) { ErrorLogger.LogException("MelmeBex", "PuenteFamilias.Integrado", ex); }
                        // A copy without BuiltInId or Guid, so it is later added as a plain family
                        // type parameter by name.
                        if (existente == null)
                            todos[p.Name] = (new ParamDto { Name = p.Name, StorageCode = p.StorageCode, SpecTypeId = p.SpecTypeId, DoubleValue = p.DoubleValue, DisplayValue = p.DisplayValue }, false);
                    }

            foreach (var (p, instancia) in todos.Values)
            {
                // Skips names already in the family, from the template or added earlier.
                if (fm.get_Parameter(p.Name) != null) continue;
                AgregarParametro(fm, p, instancia, sp);
            }
        }

        /// <summary>
        /// Añade un parámetro a la familia: si lleva GUID y el archivo compartido temporal da su
        /// definición, como compartido; si no, como parámetro de familia con la especificación
        /// que admita esta versión.
        /// </summary>
        public static FamilyParameter? AgregarParametro(FamilyManager fm, ParamDto p, bool instancia,
            ArchivoCompartidoTemporal sp)
        {
            try
            {
                // A parseable GUID is tried as a shared parameter first. If sp has no definition,
                // it falls through to a plain family parameter.
                if (p.Guid != null && Guid.TryParse(p.Guid, out var guid))
                {
                    var ext = sp.Definicion(p, guid);
                    if (ext != null)
                        return fm.AddParameter(ext, GroupTypeId.Data, instancia);
                }
                // Grouped under Data, with the spec PuenteEscrituraParametros picks for this
                // version.
                return fm.AddParameter(p.Name, GroupTypeId.Data, PuenteEscrituraParametros.Especificacion(p), instancia);
            }
            catch (Exception ex)
            {
                // Any failure is logged and gives null. Parametros ignores the result.
                ErrorLogger.LogException("MelmeBex", "PuenteFamilias.Parametro", ex);
                return null;
            }
        }

        /// <summary>
        /// Template file names tried in this order. The first one found in any searched folder
        /// wins.
        /// </summary>
        private static readonly string[] Plantillas =
        {
            "Metric Generic Model.rft", "Modelo genérico métrico.rft",
            "Modèle générique métrique.rft", "Allgemeines Modell.rft",
            "Modello generico metrico.rft", "Model ogólny (metryczny).rft",
            "Obecný model.rft", "Generic Model.rft"
        };

        /// <summary>
        /// Categorías de uniones: accesorios de tubería, de tubo, de conducto y de bandeja de
        /// cables.
        /// </summary>
        private static readonly HashSet<int> Uniones = new HashSet<int>
        {
            (int)BuiltInCategory.OST_PipeFitting,
            (int)BuiltInCategory.OST_ConduitFitting,
            (int)BuiltInCategory.OST_DuctFitting,
            (int)BuiltInCategory.OST_CableTrayFitting
        };
    }
}

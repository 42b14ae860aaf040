/*
 * Links Revit elements to ETABS frame and shell objects through two concurrent indexes, one keyed
 * by Revit id and one by ETABS label, that always hold the same entry objects. Reconstruir
 * rebuilds these indexes from an open model, and BuildInitialMapping pushes a whole model by
 * creating stories, then creating or updating each element, then assigning supports, diaphragms
 * and loads. MapElement and UpdateElement make sure sections and materials exist before they
 * create or modify objects. Any change of label queues the entry, and GuardarEtiquetas later
 * writes those labels back to Revit in one batch.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using MelmeBex.Helpers.RevitETABS;
using MelmeBex.Models.RevitETABS;

namespace MelmeBex.Services.RevitETABS
{
    /// <summary>
    /// Mantiene la correspondencia entre cada elemento de Revit y su objeto en ETABS y realiza la propagación de los
    /// elementos. El estado queda en colecciones concurrentes (<see cref="ConcurrentDictionary{TKey,TValue}"/>).
    /// </summary>
    public sealed class ElementMappingService
    {
        /// <summary>Materiales por defecto cuando ni el mapeo ni ETABS aportan uno.</summary>
        private const string ConcretoPorDefecto = "TELVIVIO_Concreto";
        /// <summary>
        /// Used only when neither the material mapping nor MaterialDeTipo yields a material name.
        /// </summary>
        private const string AceroPorDefecto = "TELVIVIO_Acero";

        private readonly IRevitContext _revitContext;
        private readonly IETABSConnection _etabs;

        /// <summary>Elemento de Revit → vínculo con su objeto de ETABS.</summary>
        private readonly ConcurrentDictionary<long, ElementMappingEntry> _porRevit = new();
        /// <summary>Etiqueta de ETABS → elemento de Revit.</summary>
        private readonly ConcurrentDictionary<string, ElementMappingEntry> _porEtiqueta =
            new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Holds entries whose label changed, through Registrar, or was cleared, through Olvidar;
        /// GuardarEtiquetas drains it, so the same entry can sit here more than once until then.
        /// </summary>
        private readonly ConcurrentQueue<ElementMappingEntry> _etiquetasPorGuardar = new();

        /// <summary>Nombres ya asegurados en ETABS para no repetir la consulta por cada elemento.</summary>
        private readonly HashSet<string> _asegurados = new(StringComparer.OrdinalIgnoreCase);

        public ElementMappingService(IRevitContext revitContext, IETABSConnection etabs)
        {
            _revitContext = revitContext;
            _etabs        = etabs;
        }

        /// <summary>
        /// Returns a snapshot list, so callers can enumerate it while other calls change the
        /// dictionary.
        /// </summary>
        public IReadOnlyCollection<ElementMappingEntry> AllMappings =>
            _porRevit.Values.ToList();

        /// <summary>
        /// Scans every entry on each call; entries with status Error are never stored, so they are
        /// not counted here.
        /// </summary>
        public int MappedCount => _porRevit.Values.Count(m => m.Status == MappingStatus.Mapped);

        /// <summary>
        /// Counts entries that MarcarHuerfano flagged; they stay in both indexes.
        /// </summary>
        public int OrphanCount => _porRevit.Values.Count(m => m.Status == MappingStatus.Orphaned);

        // ------------------------------------------------------------------ consulta

        /// <summary>Entrada asociada a un elemento de Revit o null.</summary>
        public ElementMappingEntry GetMapping(long revitElementId) =>
            _porRevit.TryGetValue(revitElementId, out var entrada) ? entrada : null;

        /// <summary>Id de Revit asociado a una etiqueta de ETABS o null.</summary>
        public long? GetRevitElementId(string etabsLabel) =>
            _porEtiqueta.TryGetValue(etabsLabel, out var entrada) ? entrada.RevitElementId : (long?)null;

        /// <summary>Olvida las propiedades ya aseguradas.</summary>
        public void ReiniciarCache()
        {
            // HashSet is not thread-safe, so every access to _asegurados takes this lock.
            lock (_asegurados)
            {
                _asegurados.Clear();
            }
        }

        // ------------------------------------------------------------------ reconstrucción

        /// <summary>
        /// Reconstruye el vínculo a partir de la etiqueta conocida o del nombre determinístico de cada elemento.
        /// Se comprueba que el objeto siga existiendo con ese mismo nombre en el modelo abierto.
        /// </summary>
        public int Reconstruir(
            IEnumerable<ElementTransferData> revit,
            ISet<string> barras,
            ISet<string> areas)
        {
            // Both indexes start empty, so the returned count reflects only elements matched in
            // this pass; the label queue and the property cache are not touched.
            _porRevit.Clear();
            _porEtiqueta.Clear();

            foreach (var d in revit)
            {
                var m = d.Mapping;
                // Any mapping that is not a bar is looked up among the area labels.
                var objetos = m.EsBarra ? barras : areas;
                // The stored label is tried before the deterministic name, and the first one
                // present in the open model wins; if neither is present, the element stays
                // unlinked.
                foreach (var candidato in new[] { m.ETABSLabel, CsiNombres.Objeto(m.RevitElementId) })
                {
                    if (string.IsNullOrEmpty(candidato) || !objetos.Contains(candidato))
                    {
                        continue;
                    }

                    // Registrar queues the entry when the label differs from the stored one. For
                    // example, an entry with an empty label whose deterministic name exists gets
                    // linked and is written back to Revit.
                    Registrar(m, candidato);   // encaja con el del modelo abierto
                    break;
                }
            }

            return MappedCount;
        }

        // ------------------------------------------------------------------ sincronización completa

        /// <summary>
        /// Envía el modelo entero:
        ///   1. Niveles de Revit → pisos de ETABS.
        ///   2. Elementos estructurales → objetos y secciones.
        ///   3. Apoyos y diafragmas para las áreas que no son muro.
        ///   4. Cargas calculadas en Revit.
        /// </summary>
        public int BuildInitialMapping(IReadOnlyList<ElementTransferData> elements,
                                       Action<double> progress = null)
        {
            // Stories must be set before any element is created, because SyncLevelsToStories does
            // nothing once the model holds frames or shells.
            SyncLevelsToStories();

            for (int i = 0; i < elements.Count; i++)
            {
                // A failure on one element is logged, and the loop moves on to the rest.
                try
                {
                    var d = elements[i];
                    // Elements already indexed are updated; all others go through MapElement,
                    // which also re-handles an earlier Error because such entries are never
                    // indexed.
                    if (_porRevit.ContainsKey(d.Mapping.RevitElementId)) UpdateElement(d);
                    else MapElement(d);
                }
                catch (Exception ex)
                {
                    RevitETABSLogger.Error(
                        $"[{_etabs.Producto.Nombre}] Elemento {elements[i].Mapping.RevitElementId}: {ex.Message}",
                        ex);
                }
                // Reports the fraction done after each element, for example 0.25, 0.5, 0.75 and
                // 1.0 for four elements.
                progress?.Invoke((i + 1) / (double)Math.Max(1, elements.Count));
            }

            // Etiquetas de las áreas vinculadas que no son muro.
            try
            {
                // Despite its name, this list holds the labels of linked area elements other than
                // ShellWall; elements that failed to link yield an empty label and are dropped.
                var barras = elements
                    .Where(d => d.Mapping.EsArea && d.Mapping.ETABSType != ETABSObjectType.ShellWall)
                    .Select(d => { _porRevit.TryGetValue(d.Mapping.RevitElementId, out var m0); return m0?.ETABSLabel ?? string.Empty; })
                    .Where(l => !string.IsNullOrEmpty(l))
                    .ToList();
                // Returns two counts that are only logged.
                var (apoyos, diafragmas) = _etabs.AsignarApoyosYDiafragmas(barras);
                RevitETABSLogger.Info(
                    $"Apoyos empotrados: {apoyos} · losas con diafragma rígido: {diafragmas}");

                // Cargas calculadas en Revit, solo para los elementos ya vinculados.
                var cargas = _revitContext.CalcularCargas(elements.ToList())
                    .Select(q => { _porRevit.TryGetValue(q.Id, out var m0); return (etiqueta: m0?.ETABSLabel ?? string.Empty, carga: q); })
                    .Where(x => !string.IsNullOrEmpty(x.etiqueta))
                    .ToList();
                // Loads whose Id has no linked entry were filtered out above, so the log shows how
                // many of the remaining loads ETABS accepted.
                int asignadas = _etabs.AplicarCargas(cargas);
                RevitETABSLogger.Info($"Cargas desde Revit (E.020): {asignadas} de {cargas.Count}");
            }
            catch (Exception ex)
            {
                // Supports and loads share one try block, so a failure while assigning supports
                // also skips the loads.
                RevitETABSLogger.Warn($"Apoyos y diafragmas: {ex.Message}");
            }

            // Runs even when the supports or loads step failed.
            _etabs.RefreshView();
            RevitETABSLogger.Info(
                $"Sincronización completa: {MappedCount} elementos vinculados");
            return MappedCount;
        }

        // ------------------------------------------------------------------ elemento

        /// <summary>
        /// Crea el objeto de ETABS de un elemento que todavía no lo tiene, o lo conecta al que ya existe
        /// con su etiqueta conocida o su nombre determinístico. Antes asegura sus propiedades.
        /// </summary>
        public ElementMappingEntry MapElement(ElementTransferData d)
        {
            var m = d.Mapping;

            // Only a Mapped entry returns early; entries that are Orphaned, Pending or Error are
            // linked again.
            if (_porRevit.TryGetValue(m.RevitElementId, out var existente) &&
                existente.Status == MappingStatus.Mapped)
                return existente;

            // The section has to exist before Crear or Actualizar references it.
            AsegurarPropiedades(d);
            var nombre = CsiNombres.Objeto(m.RevitElementId);

            string etiqueta = string.Empty;
            // 1) Etiqueta conocida (proyecto reabierto), 2) nombre determinístico por Revit Id.
            foreach (var candidato in new[] { m.ETABSLabel, nombre })
            {
                // An object that already exists under the known label or the deterministic name is
                // adopted instead of being duplicated.
                if (string.IsNullOrEmpty(candidato) || !Existe(m, candidato)) continue;
                etiqueta = candidato;
                // The result of the update is ignored, so the object is adopted even if writing
                // its geometry fails.
                Actualizar(d, etiqueta);
                break;
            }

            // A new object is always named with the deterministic name, so a later Reconstruir or
            // MapElement can find it again.
            if (etiqueta.Length == 0) etiqueta = Crear(d, nombre);

            if (etiqueta.Length == 0)
            {
                // The entry is marked Error but not indexed, so the next call sees the element as
                // unmapped and tries again.
                m.Status = MappingStatus.Error;
                return m;
            }

            return Registrar(m, etiqueta);
        }

        /// <summary>
        /// Actualiza un elemento que ya tiene objeto en ETABS. Si ese objeto ya no
        /// existe (se borró), olvida el vínculo y lo vuelve a crear.
        /// </summary>
        public bool UpdateElement(ElementTransferData d)
        {
            // Without an entry or a label there is nothing to update, so the element is created or
            // adopted instead.
            if (!_porRevit.TryGetValue(d.Mapping.RevitElementId, out var m) || string.IsNullOrEmpty(m.ETABSLabel))
                return MapElement(d).Status == MappingStatus.Mapped;

            AsegurarPropiedades(d);

            // The object was deleted in ETABS. Olvidar queues the entry with an empty label, and
            // the label on d.Mapping is cleared so that MapElement does not try the stale label
            // first.
            if (!Existe(m, m.ETABSLabel))
            {
                Olvidar(m);
                d.Mapping.ETABSLabel = string.Empty;
                return MapElement(d).Status == MappingStatus.Mapped;
            }

            // Status and type name change only when every write succeeds; a failure leaves the
            // previous status in place.
            bool ok = Actualizar(d, m.ETABSLabel);
            if (ok)
            {
                m.Status = MappingStatus.Mapped;
                m.RevitTypeName = d.Mapping.RevitTypeName;
            }
            return ok;
        }

        /// <summary>
        /// El elemento desapareció de Revit. Se borra su objeto de ETABS para que el modelo siga siendo fiel.
        /// </summary>
        public bool RemoveElement(long revitElementId)
        {
            // An unknown id returns false and leaves ETABS unchanged.
            if (_porRevit.TryRemove(revitElementId, out var m) == false) return false;
            _porEtiqueta.TryRemove(m.ETABSLabel, out _);
            // An entry without a label has no ETABS object, so removing it from the indexes counts
            // as success.
            if (string.IsNullOrEmpty(m.ETABSLabel)) return true;

            // Returns false for a mapping that is neither a bar nor an area.
            bool borrado = m.EsBarra ? _etabs.DeleteFrame(m.ETABSLabel) : m.EsArea && _etabs.DeleteShell(m.ETABSLabel);
            RevitETABSLogger.Debug($"Revit {revitElementId} eliminado → '{m.ETABSLabel}' (borrado={borrado})");
            return borrado;
        }

        // ------------------------------------------------------------------ etiquetas para Revit

        /// <summary>Marca como huérfano el elemento vinculado a una etiqueta de ETABS.</summary>
        public void MarcarHuerfano(string etiqueta)
        {
            // Changes only the status. The entry stays in both indexes and in ETABS, and
            // MapElement will handle it again because its status is no longer Mapped.
            if (_porEtiqueta.TryGetValue(etiqueta, out var m)) m.Status = MappingStatus.Orphaned;
        }

        /// <summary>Suelta solo la vinculación interna (no escribe etiquetas).</summary>
        public void Soltar(long revitElementId)
        {
            // Unlike Olvidar, this queues nothing for Revit and leaves the entry's label and
            // status as they are.
            if (_porRevit.TryRemove(revitElementId, out var e) && !string.IsNullOrEmpty(e.ETABSLabel))
                _porEtiqueta.TryRemove(e.ETABSLabel, out _);
        }

        /// <summary>Olvida la vinculación de un elemento borrado en ETABS y lo deja pendiente para Revit.</summary>
        public void Olvidar(ElementMappingEntry m)
        {
            // The entry leaves both indexes, so UpdateElement or BuildInitialMapping will treat
            // the element as new.
            _porRevit.TryRemove(m.RevitElementId, out _);
            if (!string.IsNullOrEmpty(m.ETABSLabel)) _porEtiqueta.TryRemove(m.ETABSLabel, out _);

            m.ETABSLabel = string.Empty;
            m.Status     = MappingStatus.Pending;
            // Queued with an empty label, so the next GuardarEtiquetas hands it to WriteLabels in
            // that state.
            _etiquetasPorGuardar.Enqueue(m);
        }

        /// <summary>
        /// Escribe en Revit las etiquetas que estén pendientes.
        /// Usa la última etiqueta por elemento para evitar escrituras duplicadas.
        /// </summary>
        public void GuardarEtiquetas()
        {
            // Última etiqueta por elemento.
            var pendientes = new Dictionary<long, ElementMappingEntry>();
            while (_etiquetasPorGuardar.TryDequeue(out var m)) pendientes[m.RevitElementId] = m;

            // Entries are references, so each one is written with its state at this moment. For
            // example, an entry queued by Olvidar and then relinked by Registrar is written once,
            // with its new label.
            if (pendientes.Count > 0)
                _revitContext.WriteLabels(pendientes.Values.ToList());
        }

        // ------------------------------------------------------------------ internos

        /// <summary>
        /// Enlaza un elemento de Revit con un objeto de ETABS y encola su etiqueta
        /// para devolverla a Revit.
        /// </summary>
        private ElementMappingEntry Registrar(ElementMappingEntry m, string etiqueta)
        {
            // The comparison ignores case, like the label index, so a change in case alone does
            // not queue a write.
            bool cambio = !string.Equals(m.ETABSLabel, etiqueta, StringComparison.OrdinalIgnoreCase);
            m.ETABSLabel = etiqueta;
            m.Status     = MappingStatus.Mapped;
            // Both indexes point to the same entry object, so later status changes show through
            // either lookup.
            _porRevit[m.RevitElementId] = m;
            _porEtiqueta[etiqueta]      = m;
            if (cambio) _etiquetasPorGuardar.Enqueue(m);
            return m;
        }

        /// <summary>
        /// A mapping that is neither a bar nor an area never counts as existing.
        /// </summary>
        private bool Existe(ElementMappingEntry m, string etiqueta) => m.EsBarra ? _etabs.FrameExists(etiqueta) : m.EsArea && _etabs.ShellExists(etiqueta);

        private string Crear(ElementTransferData d, string nombre)
        {
            // Falls back to a section named Default when the type has no mapped section.
            var seccion = d.SectionMapping?.ETABSSectionName ?? "Default";

            if (d.Mapping.EsBarra)
            {
                var g = d.Geometry;
                var creado = _etabs.AddFrame(g.StartPoint[0], g.StartPoint[1], g.StartPoint[2], g.EndPoint[0], g.EndPoint[1], g.EndPoint[2], seccion, nombre);
                // A rotation is applied only when the object was created and the angle differs
                // from zero by more than 1e-6.
                if (!string.IsNullOrEmpty(creado) && Math.Abs(g.AnguloGrados) > 1e-6) _etabs.SetFrameAngle(creado, g.AnguloGrados);
                return creado;
            }
            if (d.Mapping.EsArea)
            {
                var puntos = d.Geometry.ShellVertices;
                // Shells need at least three vertices; an empty label makes MapElement mark the
                // entry Error.
                if (puntos.Count < 3) return string.Empty;
                return _etabs.AddShell(puntos.Select(p => p[0]).ToArray(), puntos.Select(p => p[1]).ToArray(), puntos.Select(p => p[2]).ToArray(), seccion, nombre);
            }
            // Other object types are not created, which also ends in Error.
            return string.Empty;
        }

        private bool Actualizar(ElementTransferData d, string etiqueta)
        {
            // A null section here means the section is left unchanged, unlike Crear, which falls
            // back to Default.
            var seccion = d.SectionMapping?.ETABSSectionName;

            if (d.Mapping.EsBarra)
            {
                var g = d.Geometry;

                // la geometría se compara antes de escribir: si no cambió, no se rehace la barra
                var actual = _etabs.GetFrame(etiqueta);
                bool ok = true;
                // The frame is rewritten only when it cannot be read or its ends differ beyond the
                // 0.01 tolerance passed to MismaBarra, which compares them.
                if (actual == null ||
                    !CsiGeometria.MismaBarra(g.StartPoint, g.EndPoint, new[] { actual.X1, actual.Y1, actual.Z1 }, new[] { actual.X2, actual.Y2, actual.Z2 }, 0.01))
                    ok = _etabs.ModifyFrame(etiqueta, g.StartPoint[0], g.StartPoint[1], g.StartPoint[2], g.EndPoint[0], g.EndPoint[1], g.EndPoint[2]);

                // The section is set when it differs from the current one, and also when the frame
                // could not be read, because actual?.Seccion is then null.
                if (!string.IsNullOrEmpty(seccion) &&
                    !string.Equals(actual?.Seccion, seccion, StringComparison.OrdinalIgnoreCase))
                    ok &= _etabs.SetFrameSection(etiqueta, seccion);

                // El ángulo de una columna se aplica aunque su base y coronación
                // no cambien
                if (d.Mapping.ETABSType == ETABSObjectType.FrameColumn)
                    _etabs.SetFrameAngle(etiqueta, g.AnguloGrados);

                return ok;
            }

            // Shells are always rewritten, and their section is set whenever it is given, without
            // comparing it first.
            if (d.Mapping.EsArea)
            {
                var puntos = d.Geometry.ShellVertices;
                if (puntos.Count < 3) return false;
                bool ok = _etabs.ModifyShell(etiqueta, puntos.Select(p => p[0]).ToArray(),
                                             puntos.Select(p => p[1]).ToArray(),
                                             puntos.Select(p => p[2]).ToArray());
                // Using &= keeps a failed geometry write reported as a failure even if setting the
                // section succeeds.
                if (!string.IsNullOrEmpty(seccion)) ok &= _etabs.SetShellSection(etiqueta, seccion);
                return ok;
            }
            return false;
        }

        /// <summary>
        /// Devuelve true si la clave ya estaba asegurada; si no, la marca como asegurada.
        /// </summary>
        private bool Asegurado(string clave)
        {
            lock (_asegurados)
            {
                // Add both tests and marks the key, so the first caller gets false and must do the
                // work, while later callers get true.
                return !_asegurados.Add(clave);
            }
        }

        /// <summary>
        /// Crea las propiedades que falten para este elemento: material y sección.
        /// </summary>
        private void AsegurarPropiedades(ElementTransferData d)
        {
            var sm = d.SectionMapping;
            // Elements without a mapped section name need no property setup.
            if (sm == null || string.IsNullOrEmpty(sm.ETABSSectionName)) return;

            // The prefix keeps an area section and a frame section with the same name apart in the
            // cache.
            var clave = (sm.EsArea ? "A|" : "F|") + sm.ETABSSectionName;
            // The key is marked before any ETABS call so that the same section is not checked
            // again for every element.
            if (Asegurado(clave)) return;

            bool existe;
            if (!sm.EsArea)
            {
                existe = _etabs.SectionExists(sm.ETABSSectionName);
            }
            else
            {
                existe = _etabs.AreaSectionExists(sm.ETABSSectionName);
            }
            if (existe) return;

            // A steel profile needs a steel material even when the material mapping says otherwise
            // or is missing.
            bool acero = sm.EsPerfilAcero || d.MaterialMapping?.MaterialType == StructuralMaterial.Steel;
            var material = AsegurarMaterial(d.MaterialMapping, acero);

            // Steel profiles use the section name as the profile name too; frames that are not
            // steel profiles get false here and fall through to the rectangular section.
            bool ok = sm.EsArea
                ? _etabs.CreateAreaSection(sm.ETABSSectionName, sm.EsMuro, sm.Thickness, material)
                : sm.EsPerfilAcero && _etabs.CreateSteelSection(sm.ETABSSectionName, sm.ETABSSectionName, material);

            // Columna o viga de concreto: rectangular del mismo tamaño
            if (!ok && !sm.EsArea)
                ok = _etabs.CreateRectangularSection(
                    sm.ETABSSectionName,
                    sm.Depth > 0 ? sm.Depth : 0.30,
                    sm.Width > 0 ? sm.Width : 0.30,
                    material);

            // Removing the key lets the next element with this section try again.
            if (!ok)
            {
                // no quedó, que se reintente con el siguiente elemento
                lock (_asegurados)
                {
                    _asegurados.Remove(clave);
                }
                RevitETABSLogger.Warn($"No se pudo crear la sección '{sm.ETABSSectionName}'");
            }
        }

        /// <summary>
        /// Usa el material del mapeo si es de concreto o acero y existe o se puede crear; si no, el del tipo en ETABS
        /// o uno por defecto. <paramref name="acero"/>: frame o area tipo acero.
        /// </summary>
        private string AsegurarMaterial(MaterialMappingEntry m, bool acero)
        {
            // Material conocido: el mismo que declaró el tipo. Si ya existe en ETABS no se recrea
            if (m != null && !string.IsNullOrEmpty(m.ETABSMaterialName) &&
                (m.MaterialType == StructuralMaterial.Concrete || m.MaterialType == StructuralMaterial.Steel))
            {
                // The first call marks the key and asks ETABS. Later calls return the name
                // straight away, unless creating it failed, in which case the key is released.
                if (Asegurado("M|" + m.ETABSMaterialName) || _etabs.MaterialExists(m.ETABSMaterialName))
                    return m.ETABSMaterialName;

                bool creado = m.MaterialType == StructuralMaterial.Steel
                    ? _etabs.CreateSteelMaterial(
                        m.ETABSMaterialName,
                        m.DesignStrengthKPa,
                        m.UnitWeightKNm3,
                        m.ElasticModulusKPa,
                        m.PoissonRatio)
                    : _etabs.CreateConcreteMaterial(
                        m.ETABSMaterialName,
                        m.DesignStrengthKPa,
                        m.UnitWeightKNm3,
                        m.ElasticModulusKPa,
                        m.PoissonRatio);
                if (creado)
                    return m.ETABSMaterialName;
                lock (_asegurados)
                {
                    _asegurados.Remove("M|" + m.ETABSMaterialName);
                }
            }

            // El material del tipo puede estar en ETABS aunque Revit no declare material
            var clave    = acero ? "M|*acero" : "M|*concreto";
            // Asks ETABS for an existing material, passing 1 for steel and 2 for concrete; a
            // non-empty result takes priority over the defaults.
            var deTipo   = _etabs.MaterialDeTipo(acero ? 1 : 2);
            if (deTipo.Length > 0)  return deTipo;

            // Perfil acero: nombre por defecto TELVIVIO_Acero; concreto: TELVIVIO_Concreto
            var nombre = acero ? AceroPorDefecto : ConcretoPorDefecto;
            // The default material is checked and created at most once per cache lifetime, and its
            // name is returned either way.
            if (!Asegurado(clave) && !_etabs.MaterialExists(nombre))
            {
                // The literal values fill the same argument slots as the mapped material above:
                // strength, unit weight, elastic modulus and Poisson ratio.
                if (acero) _etabs.CreateSteelMaterial(nombre, 250_000, 76.97, 200_000_000, 0.30);
                else       _etabs.CreateConcreteMaterial(nombre, 21_000, 24.0, 21_700_000, 0.20);
            }
            return nombre;
        }

        // ------------------------------------------------------------------ modelo y vínculos

        /// <summary>
        /// Define los pisos de ETABS con los niveles de Revit, salvo que el modelo ya tenga geometría.
        /// </summary>
        private void SyncLevelsToStories()
        {
            // El producto no tiene pisos: no se intenta
            if (!_etabs.Producto.TienePisos) return;

            // Si el modelo ya tiene geometría, los pisos del archivo mandan.
            try
            {
                // Any existing frame or shell means the file's own stories are kept.
                if (_etabs.GetAllFrameLabels().Length > 0 || _etabs.GetAllShellLabels().Length > 0) return;

                var niveles = _revitContext.GetLevels();
                // Fewer than two levels leaves the stories unchanged.
                if (niveles.Count < 2) return;

                // Each level's Item1 and Item2 are passed as two parallel arrays in the order
                // GetLevels returns them.
                bool ok = _etabs.SetStories(niveles.Select(l => l.Item1).ToArray(), niveles.Select(l => l.Item2).ToArray());
                if (ok) RevitETABSLogger.Info($"{niveles.Count} niveles de Revit creados como pisos");
            }
            catch (Exception ex)
            {
                // The failure is only logged, so BuildInitialMapping goes on to map the elements.
                RevitETABSLogger.Warn("No se pudieron crear los pisos: " + ex.Message);
            }
        }
    }
}

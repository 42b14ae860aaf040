/*
 * Builds and maintains rooms on floor plans. It picks one plan per level, lists unnamed rooms as
 * candidates with flattened outlines and row ordering, fills every enclosed plan circuit that has
 * no room with a new numbered room, proposes names, chooses and places room tags, applies accepted
 * renames and renumbers, and shows a room in the model view. Two pieces of state are shared across
 * calls within a run. One is a case-insensitive set of used room numbers, read from the document
 * and extended as each number is assigned. The other is a per-view map from room id to tags, which
 * is kept in step as tags are created or deleted. The tag helpers expect a transaction that is
 * already open.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using App.Resources;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using MelmeBex.Localization;
using MelmeBex.Models.CrearAmbientes;

namespace Budgeting
{
    /// <summary>Lógica Revit de la ventana de Crear Ambientes (creación masiva de rooms, nomenclator y etiquetas).</summary>
    internal static class RoomCreationHelpers
    {
        /// <summary>
        /// Room.Area is in square feet, Revit's internal unit, so dividing by this gives m²; for
        /// example, 107.64 sq ft / 10.7639 ≈ 10 m².
        /// </summary>
        private const double PiesCuadradosPorM2 = 10.763910416709722;
        /// <summary>
        /// Threshold in square feet (about 0.046 m²). It is used both to skip candidate rooms and
        /// to discard a room just created at a point.
        /// </summary>
        private const double AreaMinimaPies = 0.5;
        /// <summary>
        /// Matches an underscore, V or C, one or more digits and an underscore anywhere in the
        /// name, e.g. "X_V12_Y". Names containing this pattern count as default creation names:
        /// they are offered for renaming and kept out of the name suggestions.
        /// </summary>
        private static readonly Regex NombreDePorDefecto = new Regex(@"_[VC]\d+_", RegexOptions.CultureInvariant);
        /// <summary>
        /// Base names appended after the in-use names in GetRoomNameOptions; entries already
        /// present there, ignoring case, are not repeated.
        /// </summary>
        private static readonly string[] NombresBase =
        {
            StringTable.GetString2493(), StringTable.GetString2494(), StringTable.GetString2495(), StringTable.GetString2496(),
            StringTable.GetString2497(), StringTable.GetString2498(), StringTable.GetString2499(), StringTable.GetString2500(),
            StringTable.GetString2501(), StringTable.GetString2502(), StringTable.GetString2503(), StringTable.GetString2504(),
            StringTable.GetString2505(), StringTable.GetString2506(), StringTable.GetString2507(), StringTable.GetString2508(),
            StringTable.GetString2509(), StringTable.GetString2510(), StringTable.GetString2511(), StringTable.GetString2512(),
            StringTable.GetString2513(), StringTable.GetString2514(), StringTable.GetString2515(), StringTable.GetString2516(),
            StringTable.GetString2517(), StringTable.GetString2518()
        };

        // ---------------------------------------------------------------- Vistas de plano

        /// <summary>True si la vista es un plano de arquitectura (o de coordinación) con nivel asociado.</summary>
        public static bool TryGetPlanView(View v, out ViewPlan? plan, out Level? level)
        {
            // Outputs are cleared first so every false return leaves both as null.
            plan = null; level = null;
            // Rejects non-plan views, templates, plan types other than floor plans, and plans with
            // no generating level.
            if (v is not ViewPlan vp || vp.IsTemplate || vp.ViewType != ViewType.FloorPlan || vp.GenLevel == null) return false;
            if (vp.Discipline != ViewDiscipline.Architectural && vp.Discipline != ViewDiscipline.Coordination) return false;
            plan = vp; level = vp.GenLevel;
            return true;
        }

        /// <summary>
        /// Los planos afectados: uno por nivel entre los de arquitectura (ordenados por cota) o solo la vista dada.
        /// </summary>
        public static List<ViewPlan> GetPlansToProcess(Document doc, ViewPlan activa, bool todosLosNiveles)
        {
            // In single-level mode the given plan is returned as is, without passing it through
            // TryGetPlanView.
            if (!todosLosNiveles) return new List<ViewPlan> { activa };
            var porNivel = new Dictionary<ElementId, ViewPlan>();
            // Sorting by name makes the choice deterministic. Among views of equal priority for a
            // level, the first in name order stays, because a later view only replaces it when
            // upgrading to Architectural.
            foreach (var vp in new FilteredElementCollector(doc).OfClass(typeof(ViewPlan)).Cast<ViewPlan>()
                         .Where(v => TryGetPlanView(v, out _, out _))
                         .OrderBy(v => v.Name, StringComparer.CurrentCultureIgnoreCase))
            {
                var nivel = vp.GenLevel;
                // Views on the active plan's level are skipped here, because that level is
                // assigned to the active plan after the loop.
                if (nivel.Id == activa.GenLevel.Id) continue; // la activa siempre gana su nivel
                // Example: "A" (Coordination) and then "B" (Architectural) on one level gives B;
                // "A" and "B", both Architectural, gives A.
                if (!porNivel.TryGetValue(nivel.Id, out var actual)
                    || (vp.Discipline == ViewDiscipline.Architectural && actual.Discipline != ViewDiscipline.Architectural))
                {
                    porNivel[nivel.Id] = vp;
                }
            }
            // Requires the active plan to have a GenLevel; its level always maps to it.
            porNivel[activa.GenLevel.Id] = activa;
            // One plan per level, ordered bottom-up by level elevation.
            return porNivel.Values.OrderBy(v => v.GenLevel.Elevation).ToList();
        }

        private static Phase? FaseDeVista(Document doc, View vista)
        {
            // Returns null when the parameter is missing or holds an invalid id; callers then use
            // the phase-less API overloads.
            var idFase = vista.get_Parameter(BuiltInParameter.VIEW_PHASE)?.AsElementId();
            return idFase != null && idFase != ElementId.InvalidElementId ? doc.GetElement(idFase) as Phase : null;
        }

        /// <summary>
        /// Yields an empty string when the parameter is missing or unset, so callers can call Trim
        /// without null checks.
        /// </summary>
        private static string NombreDeRoom(Room room)
            => room.get_Parameter(BuiltInParameter.ROOM_NAME)?.AsString() ?? string.Empty;

        /// <summary>True si el room merece una propuesta de nombre: sin nombre o con el nombre por defecto de creación.</summary>
        internal static bool IsUnnamedRoom(Room room)
        {
            // Names made only of whitespace count as empty.
            var nombre = NombreDeRoom(room).Trim();
            return nombre.Length == 0 || NombreDePorDefecto.IsMatch(nombre);
        }

        // ---------------------------------------------------------------- Triage / candidatos

        /// <summary>Enumera los rooms sin nombre funcional de los planos dados, ordenados por filas.</summary>
        public static List<AmbientePorCrear> BuildRoomDescriptors(Document doc, IList<ViewPlan> planos)
        {
            // Default boundary options, shared by every room processed in this call.
            var opciones = new SpatialElementBoundaryOptions();
            var resultado = new List<AmbientePorCrear>();
            foreach (var vista in planos)
            {
                var nivel = vista.GenLevel;
                var fase = FaseDeVista(doc, vista);
                var ambientesNivel = new List<AmbientePorCrear>();
                // Every room in the document is scanned once per plan and then filtered by level,
                // so the cost grows with plans × rooms.
                foreach (var room in new FilteredElementCollector(doc)
                             .OfCategory(BuiltInCategory.OST_Rooms).WhereElementIsNotElementType().OfType<Room>())
                {
                    // Skips rooms on other levels, unplaced rooms (no location) and rooms whose
                    // area is below the threshold, which includes zero-area rooms.
                    if (room.LevelId != nivel.Id || room.Location == null || room.Area < AreaMinimaPies) continue;
                    if (!IsUnnamedRoom(room)) continue; // ya tiene nombre funcional: no se toca
                    // When the view has a phase, the room's phase must equal it. A missing
                    // parameter yields null, which never equals the phase id, so that room is
                    // skipped.
                    if (fase != null && room.get_Parameter(BuiltInParameter.ROOM_PHASE_ID)?.AsElementId() != fase.Id) continue;
                    ambientesNivel.Add(CrearCandidatoDesdeRoom(room, opciones, vista));
                }
                // Sorted per level, so the result is grouped in plan order and ordered in rows
                // within each plan.
                Ordenar(ambientesNivel);
                resultado.AddRange(ambientesNivel);
            }
            return resultado;
        }

        private static AmbientePorCrear CrearCandidatoDesdeRoom(Room room, SpatialElementBoundaryOptions opciones, ViewPlan vista)
        {
            // The level's elevation becomes the Z of every outline point, flattening all loops
            // onto the level.
            var cota = vista.GenLevel.Elevation;
            var item = new AmbientePorCrear
            {
                HabitacionId = room.Id,
                VistaId = vista.Id,
                Nivel = vista.GenLevel.Name,
                Numero = room.Number ?? string.Empty,
                AreaM2 = room.Area / PiesCuadradosPorM2
            };
            // X and Y come only from a point location; otherwise they keep their defaults.
            if (room.Location is LocationPoint lp) { item.X = lp.Point.X; item.Y = lp.Point.Y; }

            // Sentinel bounds: the first point overwrites them. If there are no points, minX stays
            // greater than maxX, which is checked below.
            double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
            var limites = new HashSet<ElementId>();
            // Each inner list is one closed boundary loop made of segments.
            var segmentos = room.GetBoundarySegments(opciones);
            if (segmentos != null)
            {
                foreach (var loopBase in segmentos)
                {
                    var loop = new List<XYZ>();
                    foreach (var bs in loopBase)
                    {
                        var curva = bs.GetCurve();
                        if (curva != null)
                        {
                            // Tessellate turns each curve into points, so arcs contribute several
                            // vertices rather than only their ends.
                            foreach (var p in curva.Tessellate())
                            {
                                loop.Add(new XYZ(p.X, p.Y, cota));
                                // A single bounding box is accumulated over all loops of the room.
                                if (p.X < minX) minX = p.X; if (p.X > maxX) maxX = p.X;
                                if (p.Y < minY) minY = p.Y; if (p.Y > maxY) maxY = p.Y;
                            }
                        }
                        // Records the element that bounds each segment. Invalid ids are dropped,
                        // and the set holds an element only once even when it bounds several
                        // segments.
                        var idLimite = bs.ElementId;
                        if (idLimite != null && idLimite != ElementId.InvalidElementId) limites.Add(idLimite);
                    }
                    // Loops with fewer than three points enclose no area and are discarded.
                    if (loop.Count > 2) item.Contornos.Add(loop);
                }
            }
            // Bounds are taken only when at least one point was seen. Otherwise the box collapses
            // to the location point, and ShowRoom's 3-foot minimum span then governs the zoom.
            if (minX <= maxX) { item.MinX = minX; item.MaxX = maxX; item.MinY = minY; item.MaxY = maxY; }
            else { item.MinX = item.MaxX = item.X; item.MinY = item.MaxY = item.Y; }
            item.Limites.AddRange(limites);
            return item;
        }

        // ---------------------------------------------------------------- Orden (filas de Y)

        private static void Ordenar(List<AmbientePorCrear> lista)
        {
            // Lengths are in feet; 8.2 ft is about 2.5 m.
            const double tolerancia = 8.2; // ~2.5 m: bandas de fila
            // Descending Y puts the top of the plan first.
            var pendientes = lista.OrderByDescending(a => a.Y).ToList();
            var resultado = new List<AmbientePorCrear>(pendientes.Count);
            while (pendientes.Count > 0)
            {
                // The topmost remaining room anchors the row, and every row member is measured
                // against that anchor. Example: with Y values 30, 25 and 20, the first row takes
                // 30 and 25 (difference 5 ≤ 8.2) but not 20 (difference 10), so 20 starts the next
                // row.
                var referencia = pendientes[0].Y;
                // Within a row, rooms go left to right.
                var fila = pendientes.Where(a => Math.Abs(a.Y - referencia) <= tolerancia).OrderBy(a => a.X).ToList();
                resultado.AddRange(fila);
                // Each pass removes at least the anchor, so the loop always ends.
                pendientes.RemoveAll(fila.Contains);
            }
            // The list is refilled in place, so the caller's list reference sees the new order.
            lista.Clear();
            lista.AddRange(resultado);
        }

        // ---------------------------------------------------------------- Nomenclator

        /// <summary>Códigos ya usados por cualquier room del documento.</summary>
        public static HashSet<string> GetExistingRoomNumbers(Document doc)
        {
            // The comparison ignores case, so "a1" and "A1" collide.
            var usados = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var room in new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Rooms)
                         .WhereElementIsNotElementType().OfType<Room>())
            {
                var numero = room.Number ?? string.Empty;
                if (numero.Length > 0) usados.Add(numero);
            }
            return usados;
        }

        /// <summary>
        /// Returns the first code to try on a level; SiguienteCodigo then steps past codes already
        /// in use.
        /// </summary>
        private static int PrefijoDeNivel(Document doc, Level nivel)
        {
            // 1) el índice mayor de room numérico ya existente en el nivel
            var maximo = 0;
            foreach (var room in new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Rooms)
                         .WhereElementIsNotElementType().OfType<Room>())
            {
                if (room.LevelId != nivel.Id) continue;
                // NumberStyles.None accepts only plain digits. "105" counts, but "105A", " 105",
                // "+105" and null do not, so alphanumeric numbers never drive the continuation.
                if (int.TryParse(room.Number, NumberStyles.None, CultureInfo.InvariantCulture, out var n) && n > maximo) maximo = n;
            }
            // Example: if the highest numeric room on the level is 107, numbering starts at 108.
            if (maximo > 0) return maximo + 1; // continúa la numeración del nivel

            // 2) nivel sin rooms numéricos: ordinal del nivel entre los de los planos de arquitectura (1→101, 2→201, 3→301…)
            var niveles = new FilteredElementCollector(doc).OfClass(typeof(ViewPlan)).Cast<ViewPlan>()
                .Where(v => TryGetPlanView(v, out _, out _)).Select(v => v.GenLevel).GroupBy(n => n.Id)
                .Select(g => g.First()).OrderBy(n => n.Elevation).ToList();
            // The index is the level's ordinal among distinct levels that have a qualifying plan,
            // by elevation. A level with no such plan gives -1 and is treated as the first level,
            // starting at 101. Index 2 gives 301.
            var indice = niveles.FindIndex(n => n.Id == nivel.Id);
            return ((indice < 0 ? 1 : indice + 1) * 100) + 1;
        }

        /// <summary>
        /// Advances contador past every code it tries, so the next call continues from there.
        /// Example: with contador at 101 and "101" and "102" in use, it returns "103" and leaves
        /// contador at 104.
        /// </summary>
        private static string SiguienteCodigo(ref int contador, HashSet<string> usados)
        {
            string codigo;
            do { codigo = (contador++).ToString(CultureInfo.InvariantCulture); }
            while (usados.Contains(codigo));
            return codigo;
        }

        /// <summary>Nombres para el Nomenclator: los ya usados en el documento (los más frecuentes primero) seguidos de los nombres base.</summary>
        public static List<string> GetRoomNameOptions(Document doc)
        {
            // Frequencies are counted ignoring case, and the key keeps the first spelling seen.
            // Ties are ordered alphabetically in the current culture.
            var nombresEnUso = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Rooms)
                .WhereElementIsNotElementType().OfType<Room>()
                .Select(NombreDeRoom).Select(n => n.Trim()).Where(n => n.Length > 0 && !NombreDePorDefecto.IsMatch(n))
                .GroupBy(n => n, StringComparer.OrdinalIgnoreCase)
                .OrderByDescending(g => g.Count()).ThenBy(g => g.Key, StringComparer.CurrentCultureIgnoreCase)
                .Select(g => g.Key).ToList();

            var resultado = new List<string>(nombresEnUso);
            // Stops a base name from repeating one already in use, in any case.
            var vistos = new HashSet<string>(resultado, StringComparer.OrdinalIgnoreCase);
            foreach (var nombre in NombresBase)
                if (vistos.Add(nombre)) resultado.Add(nombre);
            return resultado;
        }

        // ---------------------------------------------------------------- Etiquetas

        /// <summary>Tipos de etiqueta disponibles en el documento (primera entrada = automática del motor).</summary>
        public static List<EtiquetaOpcion> GetTagTypeOptions(Document doc, ViewPlan vista)
        {
            // Covers every room tag type in the document. The label is the type name alone when it
            // equals the family name; otherwise it is "family — type".
            var lista = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_RoomTags).WhereElementIsElementType().Cast<ElementType>()
                .Select(t => new EtiquetaOpcion
                {
                    Id = t.Id,
                    Texto = string.Equals(t.FamilyName, t.Name, StringComparison.CurrentCultureIgnoreCase) ? t.Name : t.FamilyName + " — " + t.Name
                })
                .OrderBy(t => t.Texto, StringComparer.CurrentCultureIgnoreCase).ToList();

            // The automatic type is resolved from this same list, so it is either a listed type or
            // null.
            var automatica = ResolveTagType(doc, vista, lista);
            // When no type resolves or none matches, the label is empty, and the automatic entry
            // shows only the localized text.
            var nombreAutomatica = automatica == null ? string.Empty : lista.FirstOrDefault(t => t.Id == automatica)?.Texto ?? string.Empty;
            // Inserted after sorting so it always stays first. Its Id is null when the document
            // has no room tag types.
            lista.Insert(0, new EtiquetaOpcion
            {
                EsAutomatica = true,
                Id = automatica,
                Texto = nombreAutomatica.Length > 0
                    ? Lang.Get("NewRoom_TagTypeAuto") + StringTable.DecodedString398() + nombreAutomatica + StringTable.DecodedString399()
                    : Lang.Get("NewRoom_TagTypeAuto")
            });
            return lista;
        }

        /// <summary>Tipo automático: el más usado en el plano, luego el más usado en el modelo, luego el de por defecto de la categoría, luego el primero disponible.</summary>
        public static ElementId? ResolveTagType(Document doc, ViewPlan vista, IList<EtiquetaOpcion> disponibles)
        {
            // Only types offered in disponibles are counted. An empty set returns null, meaning no
            // automatic type.
            var validos = new HashSet<ElementId>(disponibles.Where(t => t.Id != null).Select(t => t.Id!));
            if (validos.Count == 0) return null;

            // The view-scoped collector counts only the tags in this plan.
            var delPlano = MasUsadoValido(new FilteredElementCollector(doc, vista.Id).OfCategory(BuiltInCategory.OST_RoomTags)
                .WhereElementIsNotElementType().OfType<RoomTag>(), validos);
            if (delPlano != null) return delPlano;

            var delModelo = MasUsadoValido(new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_RoomTags)
                .WhereElementIsNotElementType().OfType<RoomTag>(), validos);
            if (delModelo != null) return delModelo;

            // The category's default type is used only if it is among the offered types.
            var porDefecto = doc.GetDefaultFamilyTypeId(new ElementId(BuiltInCategory.OST_RoomTags));
            if (porDefecto != null && validos.Contains(porDefecto)) return porDefecto;

            // validos is not empty at this point, so First always finds an entry.
            return disponibles.First(t => t.Id != null).Id;
        }

        /// <summary>
        /// Returns null when no tag uses a valid type. Ties keep collector order, because
        /// OrderByDescending is stable.
        /// </summary>
        private static ElementId? MasUsadoValido(IEnumerable<RoomTag> etiquetas, HashSet<ElementId> validos)
            => etiquetas.Select(t => t.GetTypeId()).Where(validos.Contains).GroupBy(id => id)
                .OrderByDescending(g => g.Count()).Select(g => g.Key).FirstOrDefault();

        /// <summary>Mapa habitación → etiquetas existentes en la vista.</summary>
        private static Dictionary<ElementId, List<RoomTag>> EtiquetasPorRoom(Document doc, ViewPlan vista)
        {
            // Only tags in this view are collected. The map is then updated by
            // EtiquetarRoomEnVista and DesetiquetarRoom, so later calls within the same
            // transaction see tags created or deleted earlier.
            var mapa = new Dictionary<ElementId, List<RoomTag>>();
            foreach (var tag in new FilteredElementCollector(doc, vista.Id).OfCategory(BuiltInCategory.OST_RoomTags)
                         .WhereElementIsNotElementType().OfType<RoomTag>())
            {
                var room = tag.Room;
                // Tags whose Room is null are left out of the map, so these helpers never delete
                // them.
                if (room == null) continue; // etiqueta huérfana: sin habitación
                if (!mapa.TryGetValue(room.Id, out var lista)) mapa[room.Id] = lista = new List<RoomTag>();
                lista.Add(tag);
            }
            return mapa;
        }

        /// <summary>
        /// Coloca o actualiza la etiqueta de un room dentro de la vista (una por habitación). Se
        /// invoca con una transacción ya abierta. Devuelve true si creó una etiqueta nueva o
        /// cambió el tipo de la que ya existía. Las etiquetas duplicadas se eliminan.
        /// </summary>
        private static bool EtiquetarRoomEnVista(Document doc, ViewPlan vista, Room room, UV punto, ElementId? tipo,
            Dictionary<ElementId, List<RoomTag>> porRoom)
        {
            // A null type places nothing and leaves existing tags untouched.
            if (tipo == null) return false;

            if (porRoom.TryGetValue(room.Id, out var existentes) && existentes.Count > 0)
            {
                var cambiada = false;
                // The first existing tag is kept and only its type may change; the point is
                // ignored in this branch.
                var tag = existentes[0];
                if (tag.GetTypeId() != tipo) { tag.ChangeTypeId(tipo); cambiada = true; }
                // Deleting extra tags does not count as a change. For example, two tags already of
                // the right type lose one, and the method returns false.
                for (var i = 1; i < existentes.Count; i++) doc.Delete(existentes[i].Id);
                if (existentes.Count > 1) existentes.RemoveRange(1, existentes.Count - 1);
                return cambiada;
            }

            // The room is wrapped as a host-document LinkElementId and tagged at the given point
            // in this view.
            var nueva = doc.Create.NewRoomTag(new LinkElementId(room.Id), punto, vista.Id);
            if (nueva == null) return false;
            // The tag is created with the default type and switched afterwards when that type
            // differs.
            if (nueva.GetTypeId() != tipo) nueva.ChangeTypeId(tipo);
            // Recording the new tag means a later call for the same room updates it instead of
            // adding a second tag.
            porRoom[room.Id] = new List<RoomTag> { nueva };
            return true;
        }

        /// <summary>Quita de la vista las etiquetas de un room.</summary>
        private static void DesetiquetarRoom(Document doc, Room room, Dictionary<ElementId, List<RoomTag>> porRoom)
        {
            if (!porRoom.TryGetValue(room.Id, out var existentes)) return;
            foreach (var tag in existentes) doc.Delete(tag.Id);
            porRoom.Remove(room.Id);
        }

        /// <summary>Descarta los avisos (warnings) de la transacción para que no interrumpan el proceso.</summary>
        private static void TolerarWarnings(Transaction t)
        {
            // The preprocessor applies only to this transaction, when it is committed.
            var opciones = t.GetFailureHandlingOptions();
            opciones.SetFailuresPreprocessor(new FailureWarningSuppressor());
            t.SetFailureHandlingOptions(opciones);
        }

        private sealed class FailureWarningSuppressor : IFailuresPreprocessor
        {
            public FailureProcessingResult PreprocessFailures(FailuresAccessor accessor)
            {
                // Only failures of warning severity are deleted; errors continue through normal
                // failure handling.
                foreach (var f in accessor.GetFailureMessages())
                    if (f.GetSeverity() == FailureSeverity.Warning) accessor.DeleteWarning(f);
                return FailureProcessingResult.Continue;
            }
        }

        /// <summary>Crea rooms en los recintos cerrados sin room de cada plano, los numera por nivel y los etiqueta (o desetiqueta).</summary>
        public static ResultadoCreacion CreateRoomsForPlans(Document doc, IList<ViewPlan> planos, bool etiquetar, ElementId? tipoEtiqueta)
        {
            // Used numbers are loaded once and extended as rooms are numbered, so codes stay
            // unique across all plans in this run.
            var resultado = new ResultadoCreacion();
            var usados = GetExistingRoomNumbers(doc);
            // The group wraps one transaction per plan. Assimilate merges them into a single undo
            // step; RollBack undoes everything when no room was created.
            using var grupo = new TransactionGroup(doc, Lang.Get("NewRoom_Txn_Area"));
            grupo.Start();

            foreach (var vista in planos)
            {
                // A failure anywhere in a plan is counted once and logged, and processing moves on
                // to the next plan.
                try
                {
                    var nivel = vista.GenLevel;
                    var fase = FaseDeVista(doc, vista);
                    // The starting code for the level is computed before any room is created on
                    // it.
                    var numerador = PrefijoDeNivel(doc, nivel);
                    using var t = new Transaction(doc, Lang.Get("NewRoom_Txn_Area"));
                    t.Start();
                    TolerarWarnings(t);
                    // Uses the phase-specific topology when the view has a phase. Its circuits are
                    // the enclosed regions formed by room-bounding elements.
                    var topologia = fase != null ? doc.get_PlanTopology(nivel, fase) : doc.get_PlanTopology(nivel);

                    var creados = new List<(Room Room, UV Punto)>();
                    foreach (PlanCircuit circuito in topologia.Circuits)
                    {
                        // Circuits that already hold a room are skipped.
                        if (circuito.IsRoomLocated) continue; // ya existía un room en ese recinto: no se duplica
                        try
                        {
                            // An interior point is taken before creation and later used to place
                            // the tag.
                            var punto = circuito.GetPointInside();
                            var room = doc.Create.NewRoom(null, circuito); // null: room nuevo en el circuito
                            if (room == null) { resultado.Fallidos++; continue; }

                            // numerador advances, so successive rooms on a level get increasing
                            // codes. Example: start 201 with 201 taken elsewhere gives 202, then
                            // 203.
                            var numero = SiguienteCodigo(ref numerador, usados);
                            room.Number = numero;
                            // Added immediately so later circuits and plans cannot reuse the code.
                            usados.Add(numero);

                            creados.Add((room, punto));
                        }
                        catch (Exception ex) { resultado.Fallidos++; Diagnostics2.ErrorLogger.LogException(StringTable.GetString2484(), StringTable.GetString2485(), ex); }
                    }
                    // Regenerates before reading tags so the new rooms are current. Niveles counts
                    // plans with at least one room created.
                    if (creados.Count > 0) { doc.Regenerate(); resultado.Niveles++; }

                    // With no new rooms the map is empty and the tagging loop does nothing.
                    var porRoom = creados.Count > 0 ? EtiquetasPorRoom(doc, vista) : new Dictionary<ElementId, List<RoomTag>>();
                    foreach (var (room, punto) in creados)
                    {
                        // Counted once per created room, whether or not tagging succeeds.
                        resultado.Creados++;
                        try
                        {
                            // Tagging errors are only logged; they neither count as failures nor
                            // stop the plan's commit.
                            if (!etiquetar) DesetiquetarRoom(doc, room, porRoom);
                            else if (EtiquetarRoomEnVista(doc, vista, room, punto, tipoEtiqueta, porRoom)) resultado.Etiquetas++;
                        }
                        catch (Exception ex) { Diagnostics2.ErrorLogger.LogException(StringTable.GetString2484(), StringTable.GetString2486(), ex); }
                    }

                    t.Commit();
                }
                catch (Exception ex) { resultado.Fallidos++; Diagnostics2.ErrorLogger.LogException(StringTable.GetString2484(), StringTable.GetString2487(), ex); }
            }

            if (resultado.Creados > 0) grupo.Assimilate(); else grupo.RollBack();
            return resultado;
        }

        /// <summary>
        /// Crea un room en el punto dado del plano, lo numera y lo etiqueta (o desetiqueta).
        /// Devuelve null con el motivo si ya hay un room en ese punto o si el recinto no está
        /// cerrado o no supera el área mínima.
        /// </summary>
        public static AmbientePorCrear? CreateRoomAt(Document doc, ViewPlan vista, XYZ punto, bool etiquetar,
            ElementId? tipoEtiqueta, out string? motivo)
        {
            motivo = null;
            var nivel = vista.GenLevel;
            var fase = FaseDeVista(doc, vista);
            // Raised one foot above the level so the probe point lies within the height of a room
            // on that level rather than on its base.
            var zProbe = new XYZ(punto.X, punto.Y, nivel.Elevation + 1.0);
            var yaExiste = fase != null ? doc.GetRoomAtPoint(zProbe, fase) : doc.GetRoomAtPoint(zProbe);
            if (yaExiste != null)
            {
                motivo = Lang.Get("NewRoom_Err_Existing");
                return null;
            }

            // Uses the same numbering rule as bulk creation, with the used numbers read fresh from
            // the document before the new room takes its automatic number.
            var contador = PrefijoDeNivel(doc, nivel);
            var usados = GetExistingRoomNumbers(doc);

            using var t = new Transaction(doc, Lang.Get("NewRoom_Txn_Area"));
            t.Start();
            TolerarWarnings(t);
            // Creates the room at the plan point on the level, whether or not that region is
            // enclosed.
            var nuevo = doc.Create.NewRoom(nivel, new UV(punto.X, punto.Y));
            // Regenerates so Area reflects the room's boundaries before the check below.
            doc.Regenerate();
            // The area is compared in square feet against the same threshold used for candidates.
            if (nuevo == null || nuevo.Area < AreaMinimaPies)
            {
                if (nuevo != null) doc.Delete(nuevo.Id); // perfil abierto: Revit lo crea igual, no se deja suelto
                t.Commit(); // confirma aunque no se cree nada
                motivo = Lang.Get(StringTable.GetString2489());
                return null;
            }

            nuevo.Number = SiguienteCodigo(ref contador, usados);

            // The tag map covers only this view; the tag goes at the given point.
            var porRoom = EtiquetasPorRoom(doc, vista);
            if (etiquetar) EtiquetarRoomEnVista(doc, vista, nuevo, new UV(punto.X, punto.Y), tipoEtiqueta, porRoom);
            else DesetiquetarRoom(doc, nuevo, porRoom);
            t.Commit();

            // The descriptor is built after commit, with outline and bounds, so the caller can add
            // it to its list directly.
            return CrearCandidatoDesdeRoom(nuevo, new SpatialElementBoundaryOptions(), vista);
        }

        /// <summary>Aplica las sugerencias aceptadas: renombra, renumera y etiqueta si procede.</summary>
        public static ResultadoCreacion CreateRoomsForPlans(Document doc, IList<AmbientePorCrear> sugerencias,
            bool etiquetar, ElementId? tipoEtiqueta)
        {
            // All suggestions share one transaction; a failing suggestion is counted and logged
            // without stopping the rest.
            var resultado = new ResultadoCreacion();
            var usados = GetExistingRoomNumbers(doc);
            // Tag maps are cached per view and built on the first tagged suggestion in that view.
            var porVista = new Dictionary<ElementId, Dictionary<ElementId, List<RoomTag>>>();
            using var t = new Transaction(doc, Lang.Get("NewRoom_Txn_Rename"));
            t.Start();
            TolerarWarnings(t);

            foreach (var sugerencia in sugerencias)
            {
                try
                {
                    // A missing or non-room element counts as a failure.
                    if (doc.GetElement(sugerencia.HabitacionId) is not Room room) { resultado.Fallidos++; continue; }

                    // Nombre and Numero are trimmed directly, so both must be non-null; an empty
                    // name leaves the name unchanged.
                    var nombre = sugerencia.Nombre.Trim();
                    var numero = sugerencia.Numero.Trim();
                    // Número vacío o igual: no se toca; si ya está en uso se toma el siguiente libre.
                    if (nombre.Length > 0) room.get_Parameter(BuiltInParameter.ROOM_NAME)?.Set(nombre);
                    if (numero.Length > 0 && numero != room.Number)
                    {
                        // Releases the room's own current number so it cannot block the room;
                        // numbers of other rooms still do.
                        usados.Remove(room.Number ?? string.Empty);
                        if (usados.Contains(numero))
                        {
                            resultado.NumerosAjustados++;
                            int.TryParse(numero, NumberStyles.None, CultureInfo.InvariantCulture, out var baseNum);
                            // Example: if "105" is taken, the search starts at 106. If "A3" is
                            // taken, parsing fails and the search starts at "1".
                            var probe = baseNum > 0 ? baseNum + 1 : 1;
                            numero = SiguienteCodigo(ref probe, usados);
                        }
                        room.Number = numero;
                        usados.Add(numero);
                    }
                    // Counted for every room found, even when nothing changed.
                    resultado.Renombrados++;

                    // Tagging also requires the suggestion's view to resolve to a floor plan.
                    if (etiquetar && tipoEtiqueta != null && doc.GetElement(sugerencia.VistaId) is ViewPlan vista)
                    {
                        if (!porVista.TryGetValue(vista.Id, out var porRoom)) porVista[vista.Id] = porRoom = EtiquetasPorRoom(doc, vista);
                        // The tag goes at the room's location point, or at the origin if the room
                        // has none.
                        var seleccion = (room.Location as LocationPoint)?.Point ?? XYZ.Zero;
                        if (EtiquetarRoomEnVista(doc, vista, room, new UV(seleccion.X, seleccion.Y), tipoEtiqueta, porRoom))
                            resultado.Etiquetas++;
                    }
                }
                catch (Exception ex) { resultado.Fallidos++; Diagnostics2.ErrorLogger.LogException(StringTable.GetString2484(), StringTable.GetString2491(), ex); }
            }

            // Committed once after all suggestions, with warnings suppressed.
            t.Commit();
            return resultado;
        }

        // ---------------------------------------------------------------- Vista / selección en Revit

        /// <summary>Muestra el room en Revit: cambia a su vista, lo selecciona y encuadra su zona en la vista activa.</summary>
        public static void ShowRoom(UIDocument uidoc, AmbientePorCrear ambiente)
        {
            var doc = uidoc.Document;
            var vista = ambiente.VistaId != null ? doc.GetElement(ambiente.VistaId) as View : null;
            // The view is activated only when the room's view is not already active.
            if (vista != null && uidoc.ActiveView.Id != vista.Id) uidoc.ActiveView = vista;

            var seleccion = new List<ElementId>();
            // The selection is always replaced; if the room no longer exists, the selection is
            // cleared.
            if (ambiente.HabitacionId != null && doc.GetElement(ambiente.HabitacionId) != null) seleccion.Add(ambiente.HabitacionId);
            uidoc.Selection.SetElementIds(seleccion);

            // A 3-foot minimum span keeps tiny or collapsed bounds from producing an extreme zoom.
            var ancho = Math.Max(ambiente.MaxX - ambiente.MinX, 3.0);
            var alto = Math.Max(ambiente.MaxY - ambiente.MinY, 3.0);
            // Pads 0.9 of the size on each side. Example: a 10×6 ft box gives a 28×16.8 ft window.
            var esquinaMin = new XYZ(ambiente.MinX - ancho * 0.9, ambiente.MinY - alto * 0.9, 0.0);
            var esquinaMax = new XYZ(ambiente.MaxX + ancho * 0.9, ambiente.MaxY + alto * 0.9, 0.0);
            foreach (var uiView in uidoc.GetOpenUIViews())
            {
                // Only the open UI view that matches the active view is zoomed, and the loop stops
                // after it.
                if (uiView.ViewId != uidoc.ActiveView.Id) continue;
                uiView.ZoomAndCenterRectangle(esquinaMin, esquinaMax);
                break;
            }
        }
    }
}

/*
 * Colors the placed rooms of a Revit level so each room gets its own color. It reads per-room
 * state back from materials named after each room's UniqueId and from DirectShape markers. It
 * paints floor faces, and on request wall and column faces, with those materials, and it can first
 * split walls where two rooms share one. It keeps one color-fill scheme per level, keyed by room
 * number, builds legend views, and removes all of it again. The base color, intensity and walls
 * flag survive in each material's description: EscribirCaption writes them and ParsearColor reads
 * them back. Every write goes through ConfigurarFallos, so warnings are dropped and errors roll
 * back, and through Confirmar, so a failed commit surfaces as an exception.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Annotations;
using App.Resources;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using MelmeBex.Localization;
using MelmeBex.Models.SectorAmbientes;
using Color = System.Windows.Media.Color;

namespace App.BrickEdges
{
    /// <summary>
    /// Sectorización de ambientes: asigna a cada Room un color propio, pinta sus caras
    /// con un material dedicado y mantiene un esquema de color-fill por nivel.
    /// </summary>
    internal static class SectorPainter
    {
        internal const string Aplicacion = "Evvilin.Sector";

        private const string SufijoMuros = "|muros";

        private const string Prefijo = "TELVIVIO Sector ";

        private const string PrefijoEsquema = "TELVIVIO Sector - ";

        /// <summary>
        /// Room.Area is in square feet, so this factor gives square metres: an area of 100 reads as
        /// about 9.29.
        /// </summary>
        private const double PiesCuadradosAMetros = 0.09290304;
        /// <summary>
        /// Tolerancia is the length slack for positions along a wall axis. It rejects too-short
        /// boundary segments, widens neighbor and insert spans, and pads the end margins.
        /// </summary>
        private const double Tolerancia = 0.06561679790026247;
        /// <summary>
        /// TramoMinimo is the smallest wall piece allowed: cuts closer than this to each other are
        /// dropped, and it sets the minimum end margin in FiltrarCortes.
        /// </summary>
        private const double TramoMinimo = 0.32808398950131235;
        /// <summary>
        /// Sonda is how far probe points are pushed off a face, and how far the room's height band
        /// is shrunk at each end.
        /// </summary>
        private const double Sonda = 0.09842519685039369;
        /// <summary>
        /// Muestras is the grid size per face direction, so each face is probed with up to 6 × 6 =
        /// 36 points.
        /// </summary>
        private const int Muestras = 6;
        /// <summary>
        /// The default intensity, used when nothing is stored and as ParsearColor's fallback.
        /// </summary>
        private const int IntensidadInicial = 65;

        /// <summary>
        /// ParsearColor reads three groups from this pattern. Group 1 is cut into three
        /// two-character hex bytes, group 2 is parsed as an integer, and group 3 is compared with
        /// the walls marker.
        /// </summary>
        private static readonly Regex Firma = new Regex(StringTable.GetString758());

        /// <summary>
        /// These are the categories whose paint QuitarPintura scans and whose elements
        /// PintarAmbiente accepts as painted hosts; EsPintable compares them by category id.
        /// </summary>
        private static readonly BuiltInCategory[] Pintables =
        {
            BuiltInCategory.OST_Walls,
            BuiltInCategory.OST_Floors,
            BuiltInCategory.OST_Columns,
            BuiltInCategory.OST_StructuralColumns
        };

        /// <summary>
        /// Lee el estado guardado en los Room del nivel de la vista activa o, si la vista
        /// no es una planta, del nivel elegido.
        /// </summary>
        public static EstadoSector BuildSectorState(Document documento, View? vista, ElementId? nivelElegido, int intensidad)
        {
            // Niveles lists only levels that hold a placed room (area above zero), ordered by
            // elevation. Intensidad starts at the default and is replaced further down when a
            // saved value is found.
            var estado = new EstadoSector
            {
                Niveles = LeerNiveles(documento),
                Intensidad = IntensidadInicial
            };

            // An architectural or coordination floor plan fixes the level and marks the state as a
            // plan view; any other view falls back to the chosen level.
            var nivelVista = TryGetPlanLevel(vista, out var levelVista);

            if (nivelVista)
            {
                estado.EsPlanta = true;
                estado.NivelId = levelVista!.Id;
                estado.NivelNombre = levelVista.Name;
            }
            else
            {
                // A chosen level that is not among Niveles is ignored and the first listed level
                // is used. With no levels at all, NivelId keeps its initial value.
                var nivel = estado.Niveles
                                .FirstOrDefault(n => nivelElegido != null && n.Id == nivelElegido)
                            ?? estado.Niveles.FirstOrDefault();
                if (nivel != null)
                {
                    estado.NivelId = nivel.Id;
                    estado.NivelNombre = nivel.Nombre;
                }
            }

            var materiales = LeerMateriales(documento);
            var firmas = LeerFirmas(documento);
            var ambientes = LeerAmbientes(documento, estado.NivelId);
            // The caller's intensidad only seeds the palette here, so the same seed and room count
            // give the same provisional colors. Stored colors replace them below for rooms already
            // painted.
            var colores = GeneratePalette(ambientes.Count, intensidad);
            var primera = false;

            for (var i = 0; i < ambientes.Count; i++)
            {
                var room = ambientes[i];
                var ambiente = new AmbienteSector
                {
                    UniqueId = room.UniqueId,
                    Numero = room.Number ?? string.Empty,
                    Nombre = room.get_Parameter(BuiltInParameter.ROOM_NAME)?.AsString() ?? string.Empty,
                    AreaM2 = room.Area * PiesCuadradosAMetros,
                    Color = colores[i]
                };

                Material? material = null;
                string? caption = null;

                // A room counts as painted when a material named with the sector prefix plus its
                // UniqueId exists; that material's description holds the saved caption.
                if (materiales.TryGetValue(StringTable.GetString725() + room.UniqueId, out var m))
                {
                    material = m;
                    ambiente.Sectorizado = true;
                    caption = m.get_Parameter(BuiltInParameter.ALL_MODEL_DESCRIPTION)?.AsString();
                }

                // A DirectShape marker keyed by the UniqueId also marks the room as painted. Its
                // comment is only a fallback caption, and a second marker whose key carries the
                // extra suffix means walls were painted.
                if (firmas.TryGetValue(room.UniqueId, out var forma))
                {
                    ambiente.Sectorizado = true;
                    if (string.IsNullOrEmpty(caption))
                        caption = forma.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.AsString();
                    if (firmas.ContainsKey(room.UniqueId + StringTable.GetString726()))
                        estado.MurosPintados = true;
                }

                if (ambiente.Sectorizado)
                {
                    // A caption that parses restores the exact base color and the walls flag;
                    // otherwise the material's shading color is used as it is.
                    if (ParsearColor(caption, out var color,
                            out var intensidadGuardada, out var muros))
                    {
                        ambiente.Color = color;
                        if (muros) estado.MurosPintados = true;
                        // Only the first parsed caption sets the shared intensity; stored
                        // intensities of later rooms are ignored.
                        if (!primera)
                        {
                            estado.Intensidad = intensidadGuardada;
                            primera = true;
                        }
                    }
                    else if (material != null && material.Color.IsValid)
                    {
                        ambiente.Color = Color.FromRgb(
                            material.Color.Red, material.Color.Green, material.Color.Blue);
                    }
                }

                estado.Ambientes.Add(ambiente);
            }

            // When painted rooms exist but no caption could be read, full intensity is assumed.
            // With no painted room, the default stays.
            if (!primera && estado.Ambientes.Any(a => a.Sectorizado))
                estado.Intensidad = 100;

            // Every room carries the single level-wide intensity, whatever each material stored.
            foreach (var ambiente in estado.Ambientes)
                ambiente.Intensidad = estado.Intensidad;

            estado.Aplicado = estado.Ambientes.Any(a => a.Sectorizado);
            return estado;
        }

        /// <summary>
        /// True si la vista es una planta de piso arquitectónica o de coordinación con nivel asociado.
        /// </summary>
        public static bool TryGetPlanLevel(View? vista, out Level? nivel)
        {
            nivel = null;
            // Only floor plans with a generating level qualify; any other view returns false with
            // nivel left null.
            if (!(vista is ViewPlan plano && plano.ViewType == ViewType.FloorPlan && plano.GenLevel != null))
                return false;

            // Structural and other disciplines are rejected even for floor plans.
            if (plano.Discipline != ViewDiscipline.Architectural && plano.Discipline != ViewDiscipline.Coordination)
                return false;

            nivel = plano.GenLevel;
            return true;
        }

        /// <summary>True mientras el servicio escribe en Revit.</summary>
        internal static bool Ocupado { get; private set; }

        /// <summary>
        /// Pinta los ambientes indicados en un grupo de transacciones. Con muros, antes parte
        /// los muros de cada nivel en los límites entre ambientes. Devuelve ambientes pintados,
        /// muros partidos y muros que no se pudieron partir.
        /// </summary>
        public static (int, int, int) ApplyRoomColors(
            Document documento,
            IEnumerable<AmbienteSector> ambientes,
            bool muros)
        {
            // Rooms that no longer resolve, or are not placed (area zero), are dropped here. They
            // are neither painted nor used to pick the levels to split.
            var pares = new List<(AmbienteSector, Room)>();

            foreach (var ambiente in ambientes)
            {
                if (documento.GetElement(ambiente.UniqueId) is Room room && room.Area > 0)
                    pares.Add((ambiente, room));
            }

            // With nothing to paint, the method returns before any transaction is opened or the
            // busy flag is set.
            if (pares.Count == 0) return (0, 0, 0);

            // Ocupado stays true for the whole group, wall splitting included, and is cleared in
            // finally even when an exception escapes.
            Ocupado = true;

            try
            {
                // The group gathers the per-wall split transactions and the paint transaction, so
                // Assimilate turns them into one undo step. If anything throws before Assimilate,
                // the group is disposed while still started and its work is rolled back.
                using (var grupo = new TransactionGroup(documento, Lang.Get(StringTable.GetString727())))
                {
                    grupo.Start();
                    var partidos = 0;
                    var fallidos = 0;

                    if (muros)
                    {
                        // Splitting runs once per distinct level and reads every placed room of
                        // that level, not only the selected ones, so boundaries with unselected
                        // neighbors also produce cuts.
                        foreach (var nivelId in pares.Select(p => p.Item2.LevelId).Distinct().ToList())
                        {
                            // A failure on one level is logged and the other levels are still
                            // split.
                            try
                            {
                                var (exitos, fallos) = PartirMuros(documento, LeerAmbientes(documento, nivelId));
                                partidos += exitos;
                                fallidos += fallos;
                            }
                            catch (Exception ex)
                            {
                                Diagnostics2.ErrorLogger.LogException(StringTable.GetString728(), StringTable.GetString729(), ex);
                            }
                        }
                    }

                    // Painting comes after splitting, so room geometry and boundary faces are
                    // taken from the already split walls.
                    var pintados = PintarPares(documento, pares, muros);
                    grupo.Assimilate();
                    return (pintados, partidos, fallidos);
                }
            }
            catch (Exception ex)
            {
                Diagnostics2.ErrorLogger.LogException(StringTable.GetString728(), StringTable.GetString730(), ex);
                // The error is logged and rethrown, so the caller still receives the original
                // exception.
                throw;
            }
            finally
            {
                Ocupado = false;
            }
        }

        private static int PintarPares(Document documento, List<(AmbienteSector, Room)> pares, bool muros)
        {
            var materiales = LeerMateriales(documento);
            var patron = PatronSolido(documento);
            var pintados = 0;

            using (var transaccion = new Transaction(documento, Lang.Get(StringTable.GetString727())))
            {
                ConfigurarFallos(transaccion);
                transaccion.Start();

                // Markers for these rooms, with or without the walls suffix, are deleted first so
                // each room ends up represented only by its painted material. The regeneration
                // makes the deletions visible to the geometry queries below.
                BorrarFirmas(documento, pares.Select(p => p.Item2.UniqueId).ToHashSet());
                documento.Regenerate();

                // Each room gets or creates its material, receives the final color, and has its
                // caption rewritten with the base color, intensity and walls flag.
                var porAmbiente = new Dictionary<string, Material>();
                foreach (var (ambiente, room) in pares)
                {
                    var material = ObtenerMaterial(documento, room.UniqueId, patron, materiales);
                    AplicarColor(material, ambiente.ColorFinal, patron);
                    EscribirCaption(material, room, ambiente, muros);
                    porAmbiente[room.UniqueId] = material;
                }

                // Materials of deleted rooms plus the materials of the rooms being painted form
                // the set whose paint is stripped inside the padded box around these rooms. A face
                // that now belongs to a different room thus loses its old color before repainting.
                // If no room has a bounding box, the box is null and the whole document is
                // scanned.
                var propios = MaterialesHuerfanos(documento, materiales)
                    .Concat(porAmbiente.Values.Select(m => m.Id))
                    .ToHashSet();
                QuitarPintura(documento, Bloque(pares.Select(p => p.Item2)), propios);

                // One geometry calculator, using finish boundaries, is shared by all rooms of the
                // batch.
                var calculadora = CrearCalculadora(documento);
                foreach (var (_, room) in pares)
                {
                    // A room that throws while painting is logged and left out of the count; the
                    // other rooms continue and the transaction still commits.
                    try
                    {
                        PintarAmbiente(documento, calculadora, room, porAmbiente[room.UniqueId].Id, muros);
                        pintados++;
                    }
                    catch (Exception ex)
                    {
                        Diagnostics2.ErrorLogger.LogException(StringTable.GetString728(), StringTable.GetString731(), ex);
                    }
                }

                // Schemes are updated in the same transaction, and Confirmar throws if the commit
                // does not succeed.
                ActualizarEsquemas(documento, pares, patron);
                Confirmar(transaccion);
                return pintados;
            }
        }

        /// <summary>
        /// Reescribe color y caption de los materiales ya existentes de los ambientes indicados
        /// y actualiza sus esquemas. Devuelve los ambientes que aún tienen firma DirectShape.
        /// </summary>
        public static List<AmbienteSector> SyncRoomMaterials(Document documento, IEnumerable<AmbienteSector> ambientes)
        {
            var conFirma = new List<AmbienteSector>();
            var materiales = LeerMateriales(documento);
            var firmas = LeerFirmas(documento);
            var patron = PatronSolido(documento);
            var pares = new List<(AmbienteSector, Room)>();

            using (var transaccion = new Transaction(documento, Lang.Get(StringTable.GetString727())))
            {
                ConfigurarFallos(transaccion);
                transaccion.Start();

                foreach (var ambiente in ambientes)
                {
                    // Entries whose UniqueId no longer resolves to a Room are skipped silently.
                    if (!(documento.GetElement(ambiente.UniqueId) is Room room)) continue;

                    // Rooms still represented by a DirectShape marker are not touched and are
                    // returned so the caller can handle them. Rooms with no sector material are
                    // skipped without being reported.
                    if (firmas.ContainsKey(ambiente.UniqueId)
                        || !materiales.TryGetValue(StringTable.GetString725() + ambiente.UniqueId, out var material))
                    {
                        if (firmas.ContainsKey(ambiente.UniqueId))
                            conFirma.Add(ambiente);
                        continue;
                    }

                    // Only the walls flag is taken from the current caption, so a resync keeps
                    // whether walls were painted while replacing color and intensity.
                    ParsearColor(material.get_Parameter(BuiltInParameter.ALL_MODEL_DESCRIPTION)?.AsString(),
                        out _, out _, out var muros);
                    // No face is repainted here; only the material's colors and caption change.
                    AplicarColor(material, ambiente.ColorFinal, patron);
                    EscribirCaption(material, room, ambiente, muros);
                    pares.Add((ambiente, room));
                }

                // Schemes are touched only for the rooms whose material was updated.
                ActualizarEsquemas(documento, pares, patron);
                Confirmar(transaccion);
                return conFirma;
            }
        }

        /// <summary>
        /// Quita la sectorización del nivel indicado (o de todo el documento si es null):
        /// pintura, materiales, firmas DirectShape y esquemas de color-fill.
        /// </summary>
        public static int DeleteSectorMaterials(Document documento, ElementId? nivel)
        {
            var materiales = LeerMateriales(documento);
            var firmas = LeerFirmas(documento);
            var borrables = new List<Material>();
            var quitados = 0;

            foreach (var material in materiales.Values)
            {
                // The material name minus the sector prefix is the room's UniqueId. LeerMateriales
                // only returns names with that prefix, so the substring is always in range.
                var room = documento.GetElement(material.Name.Substring(StringTable.GetString725().Length)) as Room;
                // With a level given, materials of deleted rooms are kept here (their paint is
                // still removed through huerfanos), and materials of rooms on other levels are
                // kept. Without a level, every sector material is deleted.
                if (room == null && nivel != null) continue;
                if (room != null && nivel != null && room.LevelId != nivel) continue;

                borrables.Add(material);
                // Only materials of existing rooms are counted toward the result.
                if (room != null) quitados++;
            }

            // A marker is selected for deletion when no level is given, when its room (suffix
            // stripped) no longer exists, or when that room is on the level.
            var firmasNivel = firmas
                .Where(f => nivel == null
                            || !(documento.GetElement(SinSufijo(f.Key)) is Room r)
                            || r.LevelId == nivel)
                .ToList();
            // Orphan materials only feed paint removal when a level is given; in the
            // whole-document case they are already in borrables.
            var huerfanos = nivel != null ? MaterialesHuerfanos(documento, materiales) : new List<ElementId>();

            // Returns 0 without opening a transaction when there are no materials, markers or
            // matching schemes to clear.
            if (borrables.Count == 0 && firmasNivel.Count == 0 && !HayEsquemas(documento, nivel))
                return 0;

            using (var transaccion = new Transaction(documento, Lang.Get(StringTable.GetString732())))
            {
                ConfigurarFallos(transaccion);
                transaccion.Start();

                // With a level, paint removal is limited to the padded box around that level's
                // rooms. Without a level, or with no boxed rooms, the whole document is scanned.
                var zona = nivel == null ? null : Bloque(LeerAmbientes(documento, nivel));
                QuitarPintura(documento, zona, borrables.Select(m => m.Id).Concat(huerfanos).ToHashSet());

                var soloFirma = 0;
                // soloFirma counts rooms represented only by a marker. Suffixed wall markers and
                // rooms that also had a material are excluded, so no room is counted twice. A
                // marker that fails to delete is logged and not counted.
                foreach (var firma in firmasNivel)
                {
                    try
                    {
                        documento.Delete(firma.Value.Id);
                        if (!firma.Key.EndsWith(StringTable.GetString726(), StringComparison.Ordinal)
                            && !materiales.ContainsKey(StringTable.GetString725() + firma.Key))
                            soloFirma++;
                    }
                    catch (Exception ex)
                    {
                        Diagnostics2.ErrorLogger.LogException(StringTable.GetString728(), StringTable.GetString733(), ex);
                    }
                }

                foreach (var material in borrables)
                {
                    try
                    {
                        documento.Delete(material.Id);
                    }
                    catch (Exception ex)
                    {
                        Diagnostics2.ErrorLogger.LogException(StringTable.GetString728(), StringTable.GetString733(), ex);
                    }
                }

                // Sector schemes are unassigned from the affected plans, and unused ones deleted,
                // inside the same transaction.
                LimpiarEsquemas(documento, nivel);
                Confirmar(transaccion);
                // The result is the number of rooms cleared, not the number of deleted elements.
                return quitados + soloFirma;
            }
        }

        /// <summary>
        /// Crea una vista de leyenda con un rectángulo de color y un texto por ambiente.
        /// </summary>
        public static View CreateLegendView(Document documento, IList<AmbienteSector> ambientes, string nivelNombre)
        {
            using (var transaccion = new Transaction(documento, Lang.Get(StringTable.GetString734())))
            {
                ConfigurarFallos(transaccion);
                transaccion.Start();

                // The view is named from the level name; CrearVista makes the name unique.
                var vista = CrearVista(documento, string.Format(Lang.Get(StringTable.GetString735()), nivelNombre));
                vista.Scale = 50;
                // 304.8 is millimetres per foot, so escala converts a length in paper millimetres
                // at 1:50 into model feet. 50 / 304.8 ≈ 0.164, which makes a 16 mm swatch about
                // 2.62 ft wide.
                double escala = vista.Scale / 304.8;
                var patron = PatronSolido(documento);
                var tipoTexto = documento.GetDefaultElementTypeId(ElementTypeGroup.TextNoteType);
                // tipos caches filled-region types by color name, so rooms sharing a color reuse
                // one type within this call.
                var tipos = new Dictionary<string, ElementId>();

                // The title goes at the view origin; the swatch rows start below it.
                TextNote.Create(documento, vista.Id, XYZ.Zero,
                    string.Format(Lang.Get(StringTable.GetString736()), nivelNombre), tipoTexto);

                double ancho = 16d * escala;
                double alto = 6d * escala;
                double paso = 9d * escala;

                for (var i = 0; i < ambientes.Count; i++)
                {
                    var ambiente = ambientes[i];
                    // Row i starts 12 mm below the title and steps down 9 mm per row. With 6 mm
                    // tall swatches this leaves 3 mm between rows: row 2 spans from −30 mm to −36
                    // mm on paper.
                    double y = -12d * escala - i * paso;

                    // The rectangle is traced from its top-left corner as one closed four-edge
                    // loop.
                    var contorno = new CurveLoop();
                    contorno.Append(Line.CreateBound(new XYZ(0d, y, 0d), new XYZ(ancho, y, 0d)));
                    contorno.Append(Line.CreateBound(new XYZ(ancho, y, 0d), new XYZ(ancho, y - alto, 0d)));
                    contorno.Append(Line.CreateBound(new XYZ(ancho, y - alto, 0d), new XYZ(0d, y - alto, 0d)));
                    contorno.Append(Line.CreateBound(new XYZ(0d, y - alto, 0d), new XYZ(0d, y, 0d)));

                    FilledRegion.Create(documento, TipoRegion(documento, ambiente.ColorFinal, patron, tipos), vista.Id,
                        new List<CurveLoop> { contorno });

                    // Rooms without a number show name and area only; otherwise number, name and
                    // area are joined with the same separator.
                    var texto = string.IsNullOrWhiteSpace(ambiente.Numero)
                        ? ambiente.Nombre + StringTable.GetString737() + ambiente.AreaTexto + StringTable.GetString738()
                        : ambiente.Numero + StringTable.GetString737() + ambiente.Nombre + StringTable.GetString737()
                          + ambiente.AreaTexto + StringTable.GetString738();
                    // The label sits 4 mm to the right of the swatch, at the height of its top
                    // edge.
                    TextNote.Create(documento, vista.Id, new XYZ(ancho + 4d * escala, y, 0d), texto, tipoTexto);
                }

                Confirmar(transaccion);
                return vista;
            }
        }

        /// <summary>
        /// Paleta por ángulo dorado sobre el tono, con saturación y luminosidad alternadas.
        /// </summary>
        public static List<Color> GeneratePalette(int cantidad, int semilla)
        {
            var colores = new List<Color>();
            // The seed's absolute value modulo 997 picks the starting hue in [0, 1); for seed 65
            // this is 65 / 997 ≈ 0.065.
            double tono = Math.Abs(semilla) % 997 / 997d;

            for (var i = 0; i < cantidad; i++)
            {
                // Each step advances the hue by the golden-ratio fraction modulo 1, which spreads
                // consecutive hues apart. Starting from 0.065, the first two colors get hues ≈
                // 0.683 and ≈ 0.301.
                tono = (tono + 0.618033988749895) % 1d;
                // Saturation alternates by parity and lightness cycles through three values, so
                // the saturation and lightness pair repeats every six colors while the hue keeps
                // moving. A count of zero or less returns an empty list.
                double saturacion = i % 2 == 0 ? 0.78 : 0.66;
                double luminosidad = (i % 3) switch
                {
                    0 => 0.5,
                    1 => 0.58,
                    _ => 0.44
                };
                colores.Add(DesdeHsl(tono, saturacion, luminosidad));
            }

            return colores;
        }

        private static List<NivelSector> LeerNiveles(Document documento)
        {
            var conAmbientes = new FilteredElementCollector(documento)
                .OfCategory(BuiltInCategory.OST_Rooms)
                .WhereElementIsNotElementType()
                .OfType<Room>()
                .Where(r => r.Area > 0)
                .Select(r => r.LevelId)
                .ToHashSet();

            var niveles = new FilteredElementCollector(documento)
                .OfClass(typeof(Level))
                .Cast<Level>()
                .OrderBy(l => l.Elevation)
                .ToList();
            // When no level has a placed room, the filter is skipped and every level is returned,
            // so the list is empty only when the document has no levels.
            if (conAmbientes.Count > 0)
                niveles = niveles.Where(l => conAmbientes.Contains(l.Id)).ToList();

            return niveles.Select(l => new NivelSector(l.Id, l.Name)).ToList();
        }

        private static List<Room> LeerAmbientes(Document documento, ElementId? nivel)
        {
            // Only placed rooms (area above zero) on exactly that level are returned; a null level
            // matches no room. Sorting pads each match of the cached pattern in the room number
            // with leading zeros to eight characters, then compares ordinally, ignoring case.
            return new FilteredElementCollector(documento)
                .OfCategory(BuiltInCategory.OST_Rooms)
                .WhereElementIsNotElementType()
                .OfType<Room>()
                .Where(r => r.LevelId == nivel && r.Area > 0)
                .OrderBy(r => Regex.Replace(r.Number ?? string.Empty, StringTable.CachedText7997(),
                    m => m.Value.PadLeft(8, '0')), StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Boundaries are taken at the finish face, the same location PartirMuros reads boundary
        /// segments with.
        /// </summary>
        private static SpatialElementGeometryCalculator CrearCalculadora(Document documento) =>
            new SpatialElementGeometryCalculator(documento,
                new SpatialElementBoundaryOptions { SpatialElementBoundaryLocation = SpatialElementBoundaryLocation.Finish });

        private static (int, int) PartirMuros(Document documento, List<Room> ambientes)
        {
            var opciones = new SpatialElementBoundaryOptions { SpatialElementBoundaryLocation = SpatialElementBoundaryLocation.Finish };
            // tramosPorMuro collects, per splittable wall, one entry for each room boundary
            // segment it hosts. ejes caches each wall with its location curve, so EjeDivisible
            // runs once per accepted wall.
            var tramosPorMuro = new Dictionary<ElementId, List<WallSegment>>();
            var ejes = new Dictionary<ElementId, (Wall, Curve)>();

            foreach (var room in ambientes)
            {
                IList<IList<BoundarySegment>> contornos;
                // A room whose boundary cannot be read is logged and skipped; the other rooms
                // still contribute.
                try
                {
                    contornos = room.GetBoundarySegments(opciones);
                }
                catch (Exception ex)
                {
                    Diagnostics2.ErrorLogger.LogException(StringTable.GetString728(), StringTable.GetString729(), ex);
                    continue;
                }

                if (contornos == null) continue;

                foreach (var contorno in contornos)
                {
                    for (var i = 0; i < contorno.Count; i++)
                    {
                        if (!(documento.GetElement(contorno[i].ElementId) is Wall muro)) continue;

                        // Walls rejected by EjeDivisible are not cached and are skipped again on
                        // every segment they host.
                        if (!ejes.TryGetValue(muro.Id, out var entrada))
                        {
                            var eje = EjeDivisible(muro);
                            if (eje == null) continue;
                            entrada = (muro, eje);
                            ejes[muro.Id] = entrada;
                            tramosPorMuro[muro.Id] = new List<WallSegment>();
                        }

                        // Each boundary segment on the wall becomes a WallSegment measured along
                        // the wall's own axis; segments that are too short or cannot be measured
                        // yield null and are dropped.
                        var tramo = LeerTramo(documento, entrada.Item2, contorno, i, muro.Id, room.Id);
                        if (tramo != null) tramosPorMuro[muro.Id].Add(tramo);
                    }
                }
            }

            var partidos = 0;
            var fallidos = 0;
            foreach (var par in tramosPorMuro)
            {
                var (muro, eje) = ejes[par.Key];
                List<double> cortes;
                try
                {
                    // A wall deleted or invalidated by an earlier split is skipped.
                    if (!muro.IsValidObject) continue;
                    cortes = FiltrarCortes(documento, muro, eje, CortesCandidatos(par.Value));
                }
                catch (Exception ex)
                {
                    Diagnostics2.ErrorLogger.LogException(StringTable.GetString728(), StringTable.GetString739(), ex);
                    continue;
                }

                // Walls without surviving cuts are neither split nor counted as failures.
                if (cortes.Count == 0) continue;
                // Only the first three failed walls are logged in detail, because registrar is
                // computed from fallidos before each call.
                if (PartirMuro(documento, muro, eje, cortes, fallidos < 3)) partidos++;
                else fallidos++;
            }

            return (partidos, fallidos);
        }

        private static bool PartirMuro(Document documento, Wall muro, Curve eje, List<double> cortes, bool registrar)
        {
            // Each wall is split in its own transaction inside the caller's group, so a failed
            // wall is rolled back alone and the other walls keep their splits.
            using (var transaccion = new Transaction(documento, Lang.Get(StringTable.GetString727())))
            {
                ConfigurarFallos(transaccion);
                try
                {
                    transaccion.Start();
                    // Success needs both a true result from DividirMuro and a commit that reports
                    // Committed. A false result or a rolled-back commit falls through to the
                    // rollback below.
                    if (DividirMuro(documento, muro, eje, cortes) && transaccion.Commit() == TransactionStatus.Committed)
                        return true;
                }
                catch (Exception ex)
                {
                    if (registrar)
                        Diagnostics2.ErrorLogger.LogException(StringTable.GetString728(),
                            string.Format(StringTable.GetString740(), ModelExtensions.ElementIdToLong(muro.Id)), ex);
                }

                try
                {
                    // Rollback is attempted only while the transaction is still started, for
                    // example after DividirMuro returned false or threw.
                    if (transaccion.GetStatus() == TransactionStatus.Started)
                        transaccion.RollBack();
                }
                catch (Exception ex)
                {
                    Diagnostics2.ErrorLogger.LogException(StringTable.GetString728(), StringTable.GetString741(), ex);
                }

                return false;
            }
        }

        private static WallSegment? LeerTramo(Document documento, Curve eje, IList<BoundarySegment> contorno, int indice,
            ElementId muroId, ElementId ambienteId)
        {
            var curva = contorno[indice].GetCurve();
            if (curva == null) return null;

            var inicio = curva.GetEndPoint(0);
            var fin = curva.GetEndPoint(1);
            // Both ends are projected onto the axis and turned into distances from its start.
            // Segments that cannot be projected, or that span less than Tolerancia along the axis,
            // are ignored.
            double desde = Abscisa(eje, inicio);
            double hasta = Abscisa(eje, fin);
            if (double.IsNaN(desde) || double.IsNaN(hasta) || Math.Abs(hasta - desde) < Tolerancia) return null;

            // The segment midpoint is moved to the axis elevation before projecting, so rooms at
            // any height are measured the same way.
            var medio = AlturaDelEje(eje, curva.Evaluate(0.5, true));
            var proyeccion = eje.Project(medio);
            if (proyeccion == null) return null;

            var tangente = Tangente(eje, medio);
            var normal = XYZ.BasisZ.CrossProduct(tangente);
            // The sign of the offset along the plan normal (Z cross tangent) tells which face of
            // the wall the room lies on. A midpoint lying on the axis gives no side and is
            // dropped.
            double lado = (medio - proyeccion.XYZPoint).DotProduct(normal);
            if (Math.Abs(lado) < 1e-06) return null;

            // Neighbor segments wrap around the loop, so index 0 takes the last segment as its
            // predecessor.
            var anterior = contorno[(indice + contorno.Count - 1) % contorno.Count];
            var siguiente = contorno[(indice + 1) % contorno.Count];
            // A neighbor on the same wall means the boundary continues along it, so that end's
            // width is NaN and no cut is sought there. Otherwise the width is how much axis length
            // the neighboring element occupies.
            double anchoAnterior = anterior.ElementId == muroId ? double.NaN : AnchoVecino(documento, anterior.ElementId, tangente, inicio);
            double anchoSiguiente = siguiente.ElementId == muroId ? double.NaN : AnchoVecino(documento, siguiente.ElementId, tangente, fin);
            // The segment is stored with Desde below Hasta; when the boundary runs against the
            // axis direction, the neighbor widths swap ends to match.
            bool avanza = hasta > desde;

            return new WallSegment
            {
                Lado = lado > 0d ? 1 : -1,
                Desde = avanza ? desde : hasta,
                Hasta = avanza ? hasta : desde,
                AnchoDesde = avanza ? anchoAnterior : anchoSiguiente,
                AnchoHasta = avanza ? anchoSiguiente : anchoAnterior,
                Ambiente = ambienteId
            };
        }

        private static List<double> CortesCandidatos(List<WallSegment> tramos)
        {
            var cortes = new List<double>();

            foreach (var tramo in tramos)
            {
                // At the Hasta end, the code looks for the next segment on the same side that
                // starts within the neighbor's width (plus Tolerancia), and proposes a cut when
                // there is none or it belongs to another room. Example: Hasta 10, AnchoHasta 0.5
                // and a segment of another room starting at 10.5 give a cut at 10.25; with no such
                // segment the cut is 10 + 0.25 = 10.25 as well.
                if (!double.IsNaN(tramo.AnchoHasta))
                {
                    var siguiente = tramos.FirstOrDefault(t => t != tramo && t.Lado == tramo.Lado
                                                               && t.Desde >= tramo.Hasta - Tolerancia
                                                               && t.Desde <= tramo.Hasta + tramo.AnchoHasta + Tolerancia);
                    // A following segment of the same room means the neighbor stands inside one
                    // room, so no cut is proposed there.
                    if (siguiente == null || siguiente.Ambiente != tramo.Ambiente)
                        cortes.Add(siguiente != null
                            ? (tramo.Hasta + siguiente.Desde) / 2d
                            : tramo.Hasta + tramo.AnchoHasta / 2d);
                }

                // The Desde end mirrors this, looking backwards for a segment that ends within the
                // neighbor's width.
                if (!double.IsNaN(tramo.AnchoDesde))
                {
                    var anterior = tramos.FirstOrDefault(t => t != tramo && t.Lado == tramo.Lado
                                                              && t.Hasta <= tramo.Desde + Tolerancia
                                                              && t.Hasta >= tramo.Desde - tramo.AnchoDesde - Tolerancia);
                    if (anterior == null || anterior.Ambiente != tramo.Ambiente)
                        cortes.Add(anterior != null
                            ? (tramo.Desde + anterior.Hasta) / 2d
                            : tramo.Desde - tramo.AnchoDesde / 2d);
                }
            }

            // The same boundary is usually proposed from both rooms, so duplicates and
            // near-duplicates are expected; FiltrarCortes merges them.
            return cortes;
        }

        private static List<double> FiltrarCortes(Document documento, Wall muro, Curve eje, List<double> candidatos)
        {
            var cortes = new List<double>();
            if (candidatos.Count == 0) return cortes;

            double largo = eje.Length;
            // margen keeps cuts away from both wall ends by the larger of TramoMinimo and the wall
            // width, plus Tolerancia, so no short stub appears at either end.
            double margen = Math.Max(TramoMinimo, muro.Width) + Tolerancia;
            var insertos = TramosInsertos(documento, muro, eje);
            var grupos = new List<List<double>>();

            // Sorted candidates closer than a fixed gap to the previous value join the same group,
            // and each group collapses to its average. NaN candidates are discarded.
            foreach (var valor in candidatos.Where(c => !double.IsNaN(c)).OrderBy(c => c))
            {
                if (grupos.Count > 0 && valor - grupos[grupos.Count - 1][grupos[grupos.Count - 1].Count - 1] <= 0.13123359580052493)
                    grupos[grupos.Count - 1].Add(valor);
                else
                    grupos.Add(new List<double> { valor });
            }

            foreach (var grupo in grupos)
            {
                var corte = grupo.Average();
                if (corte < margen || corte > largo - margen) continue;
                // A cut closer than TramoMinimo to the last accepted cut is dropped, and the
                // earlier cut is kept.
                if (cortes.Count > 0 && corte - cortes[cortes.Count - 1] < TramoMinimo) continue;
                // Cuts that fall inside an insert's span, widened by Tolerancia, are dropped so no
                // insert is cut in two.
                if (insertos.Any(h => corte > h.Item1 - Tolerancia && corte < h.Item2 + Tolerancia)) continue;
                cortes.Add(corte);
            }

            return cortes;
        }

        private static bool DividirMuro(Document documento, Wall muro, Curve eje, List<double> cortes)
        {
            double largo = eje.Length;
            // limites holds the piece boundaries along the axis: cuts at 4 and 7 on a wall 10 long
            // give [0, 4, 7, 10], which is three pieces.
            var limites = new List<double> { 0d };
            limites.AddRange(cortes);
            limites.Add(largo);
            int tramos = limites.Count - 1;

            // Inserts are recorded before splitting so their total can be checked at the end.
            var insertos = muro.FindInserts(true, false, true, true);
            var centros = insertos.Select(id => CentroInserto(documento, id, eje)).ToList();

            // El tramo con más insertos (y, a igualdad, el más largo) conserva el muro original.
            int principal = 0;
            // maximo starts at −1, so the first piece is always taken at first. With limits [0, 4,
            // 10] and insert centres at 6 and 7, piece 1 keeps the wall. Inserts with NaN centres
            // fall in no piece.
            int maximo = -1;
            for (var i = 0; i < tramos; i++)
            {
                int cuantos = centros.Count(c => c >= limites[i] && c < limites[i + 1]);
                bool masLargo = limites[i + 1] - limites[i] > limites[principal + 1] - limites[principal];
                if (cuantos > maximo || cuantos == maximo && masLargo)
                {
                    maximo = cuantos;
                    principal = i;
                }
            }

            // Top and bottom attachment are read before copying so each copy can be checked for
            // keeping them; a copy that loses one aborts the split.
            bool arribaUnido = ParametroActivo(muro, BuiltInParameter.WALL_TOP_IS_ATTACHED);
            bool abajoUnido = ParametroActivo(muro, BuiltInParameter.WALL_BOTTOM_IS_ATTACHED);

            // Joins are recorded together with which element cuts, then every join is removed so
            // trimming the curves is not constrained by joined geometry. RestaurarUnion rebuilds
            // them on every piece afterwards.
            var uniones = JoinGeometryUtils.GetJoinedElements(documento, muro)
                .Select(id => documento.GetElement(id))
                .Where(e => e != null)
                .Select(e => (e, JoinGeometryUtils.IsCuttingElementInJoin(documento, muro, e)))
                .ToList();
            foreach (var union in uniones)
                JoinGeometryUtils.UnjoinGeometry(documento, muro, union.Item1);

            var partes = new Wall[tramos];
            partes[principal] = muro;

            for (var i = 0; i < tramos; i++)
            {
                if (i == principal) continue;

                // Each other piece starts as an in-place copy of the whole wall, inserts included;
                // the copy's own joins are removed too.
                var copia = ElementTransformUtils.CopyElement(documento, muro.Id, XYZ.Zero)
                    .Select(id => documento.GetElement(id))
                    .OfType<Wall>()
                    .FirstOrDefault(w => w.Id != muro.Id);

                // Returning false here leaves partial changes that PartirMuro rolls back.
                if (copia == null
                    || arribaUnido && !ParametroActivo(copia, BuiltInParameter.WALL_TOP_IS_ATTACHED)
                    || abajoUnido && !ParametroActivo(copia, BuiltInParameter.WALL_BOTTOM_IS_ATTACHED))
                    return false;

                foreach (var id in JoinGeometryUtils.GetJoinedElements(documento, copia).ToList())
                {
                    var otro = documento.GetElement(id);
                    if (otro != null) JoinGeometryUtils.UnjoinGeometry(documento, copia, otro);
                }

                partes[i] = copia;
            }

            // Regeneration makes the copies and their copied inserts available to FindInserts.
            documento.Regenerate();

            // Each piece keeps only the inserts whose centre lies in its own range [start, end).
            // Inserts with no measurable centre are deleted from every piece, and the count check
            // below then fails.
            for (var i = 0; i < tramos; i++)
            {
                foreach (var id in partes[i].FindInserts(true, false, true, true))
                {
                    double centro = CentroInserto(documento, id, eje);
                    if (double.IsNaN(centro) || centro < limites[i] || centro >= limites[i + 1])
                        documento.Delete(id);
                }
            }

            // Location curves are trimmed only after the inserts are sorted out. SubCurva cuts
            // every piece from the original axis, so the pieces keep its direction and meet end to
            // end.
            for (var i = 0; i < tramos; i++)
                ((LocationCurve)partes[i].Location).Curve = SubCurva(eje, limites[i], limites[i + 1], largo);

            documento.Regenerate();

            // If the total number of inserts changed, the split is reported as failed and
            // PartirMuro rolls it back.
            if (partes.Sum(w => w.FindInserts(true, false, true, true).Count) != insertos.Count)
                return false;

            // Every recorded join is offered to every piece; RestaurarUnion only rejoins pieces
            // that actually touch the other element.
            foreach (var parte in partes)
            {
                foreach (var union in uniones)
                    RestaurarUnion(documento, parte, union.Item1, union.Item2);
            }

            return true;
        }

        private static void RestaurarUnion(Document documento, Wall muro, Element otro, bool corta)
        {
            try
            {
                // Invalid elements and pairs that are already joined are left alone.
                if (!otro.IsValidObject || JoinGeometryUtils.AreElementsJoined(documento, muro, otro)) return;

                // The join is recreated only when the element intersects this piece, and the join
                // order is switched when it differs from the order recorded before the split.
                // Errors are logged per pair, so other pieces still get their joins.
                bool toca = new FilteredElementCollector(documento, new List<ElementId> { otro.Id })
                    .WherePasses(new ElementIntersectsElementFilter(muro))
                    .Any();
                if (!toca) return;

                JoinGeometryUtils.JoinGeometry(documento, muro, otro);
                if (JoinGeometryUtils.IsCuttingElementInJoin(documento, muro, otro) != corta)
                    JoinGeometryUtils.SwitchJoinOrder(documento, muro, otro);
            }
            catch (Exception ex)
            {
                Diagnostics2.ErrorLogger.LogException(StringTable.GetString728(), StringTable.GetString742(), ex);
            }
        }

        private static Curve? EjeDivisible(Wall muro)
        {
            var tipo = muro.WallType;
            // Only basic walls that are unpinned, outside groups and not part of a stacked wall
            // are split.
            if (tipo == null || tipo.Kind != WallKind.Basic || muro.IsStackedWallMember || muro.Pinned) return null;
            if (muro.GroupId != ElementId.InvalidElementId) return null;

            // The location must be a bound line or arc, the two shapes SubCurva can rebuild.
            if (!(muro.Location is LocationCurve ubicacion)
                || !(ubicacion.Curve is Line || ubicacion.Curve is Arc)
                || !ubicacion.Curve.IsBound)
                return null;

            try
            {
                // A wall with a dependent Sketch is not split, and a failed query also counts as
                // not splittable.
                if (muro.GetDependentElements(new ElementClassFilter(typeof(Sketch))).Count > 0) return null;
            }
            catch (Exception ex)
            {
                Diagnostics2.ErrorLogger.LogException(StringTable.GetString728(), StringTable.GetString743(), ex);
                return null;
            }

            return ubicacion.Curve;
        }

        /// <summary>
        /// A missing parameter counts as off.
        /// </summary>
        private static bool ParametroActivo(Wall muro, BuiltInParameter parametro) =>
            muro.get_Parameter(parametro)?.AsInteger() == 1;

        private static Curve SubCurva(Curve eje, double desde, double hasta, double largo)
        {
            // Distances become normalized parameters: on an axis 10 long, 4 to 10 becomes 0.4 to
            // 1.0. Arcs are rebuilt through the point halfway between, which keeps the original
            // curvature.
            var inicio = eje.Evaluate(desde / largo, true);
            var fin = eje.Evaluate(hasta / largo, true);
            if (eje is Arc)
                return Arc.Create(inicio, fin, eje.Evaluate((desde + hasta) / 2d / largo, true));
            return Line.CreateBound(inicio, fin);
        }

        /// <summary>
        /// Keeps X and Y and takes the Z of the axis start, so projection works for points at any
        /// height.
        /// </summary>
        private static XYZ AlturaDelEje(Curve eje, XYZ punto) => new XYZ(punto.X, punto.Y, eje.GetEndPoint(0).Z);

        private static double Abscisa(Curve eje, XYZ punto)
        {
            var proyeccion = eje.Project(AlturaDelEje(eje, punto));
            // Returns the distance from the axis start along the curve, or NaN when the point
            // cannot be projected. For example, normalized parameter 0.25 on an axis 12 long gives
            // 3.
            return proyeccion == null ? double.NaN : eje.ComputeNormalizedParameter(proyeccion.Parameter) * eje.Length;
        }

        private static XYZ Tangente(Curve eje, XYZ punto)
        {
            var proyeccion = eje.Project(new XYZ(punto.X, punto.Y, eje.GetEndPoint(0).Z));
            // Falls back to the start parameter when projection fails, and to the X axis when the
            // flattened derivative is nearly zero.
            var derivada = eje.ComputeDerivatives(proyeccion?.Parameter ?? eje.GetEndParameter(0), false).BasisX;
            var plana = new XYZ(derivada.X, derivada.Y, 0d);
            return plana.GetLength() < 1e-09 ? XYZ.BasisX : plana.Normalize();
        }

        private static double AnchoVecino(Document documento, ElementId id, XYZ tangente, XYZ punto)
        {
            var elemento = documento.GetElement(id);

            if (elemento is Wall muro)
            {
                if (!(muro.Location is LocationCurve ubicacion)) return muro.Width;
                var direccion = Tangente(ubicacion.Curve, punto);
                // An oblique wall covers more axis length than its thickness, so its width is
                // divided by the sine of the angle between the two walls; at 30° the sine is 0.5
                // and the width doubles. Below a sine of 0.25 (nearly parallel), the plain width
                // is used.
                double seno = Math.Abs(direccion.X * tangente.Y - direccion.Y * tangente.X);
                return seno > 0.25 ? muro.Width / seno : muro.Width;
            }

            // A family instance contributes the spread of its bounding-box corners projected onto
            // the tangent; any other element takes no width.
            if (elemento is FamilyInstance && elemento.get_BoundingBox(null) is BoundingBoxXYZ caja)
            {
                var esquinas = new[]
                {
                    new XYZ(caja.Min.X, caja.Min.Y, 0d),
                    new XYZ(caja.Max.X, caja.Min.Y, 0d),
                    new XYZ(caja.Min.X, caja.Max.Y, 0d),
                    new XYZ(caja.Max.X, caja.Max.Y, 0d)
                };
                var proyecciones = esquinas.Select(p => p.DotProduct(tangente)).ToList();
                return proyecciones.Max() - proyecciones.Min();
            }

            return 0d;
        }

        private static double CentroInserto(Document documento, ElementId id, Curve eje)
        {
            var tramo = TramoInserto(documento, id, eje);
            // NaN marks an insert whose extent could not be measured on this axis.
            return !tramo.HasValue ? double.NaN : (tramo.Value.Item1 + tramo.Value.Item2) / 2d;
        }

        private static List<(double, double)> TramosInsertos(Document documento, Wall muro, Curve eje)
        {
            return muro.FindInserts(true, false, true, true)
                .Select(id => TramoInserto(documento, id, eje))
                .Where(t => t.HasValue)
                .Select(t => t.Value)
                .ToList();
        }

        private static (double, double)? TramoInserto(Document documento, ElementId id, Curve eje)
        {
            var elemento = documento.GetElement(id);
            var puntos = new List<XYZ>();

            // A rectangular opening gives its two corners, a sketched opening gives the ends of
            // its boundary curves, and anything else gives the plan corners of its bounding box.
            // All points are projected onto the axis, and the extreme distances form the span.
            if (elemento is Opening abertura && abertura.IsRectBoundary
                && abertura.BoundaryRect is IList<XYZ> rectangulo && rectangulo.Count == 2)
            {
                puntos.AddRange(rectangulo);
            }
            else if (elemento is Opening hueco && hueco.BoundaryCurves is CurveArray curvas && curvas.Size > 0)
            {
                foreach (Curve curva in curvas)
                {
                    puntos.Add(curva.GetEndPoint(0));
                    puntos.Add(curva.GetEndPoint(1));
                }
            }
            else
            {
                var caja = elemento?.get_BoundingBox(null);
                if (caja != null)
                {
                    puntos.Add(new XYZ(caja.Min.X, caja.Min.Y, 0d));
                    puntos.Add(new XYZ(caja.Max.X, caja.Min.Y, 0d));
                    puntos.Add(new XYZ(caja.Min.X, caja.Max.Y, 0d));
                    puntos.Add(new XYZ(caja.Max.X, caja.Max.Y, 0d));
                }
            }

            var valores = puntos.Select(p => Abscisa(eje, p)).Where(v => !double.IsNaN(v)).ToList();
            // With no measurable point the result is null, which TramosInsertos drops and
            // CentroInserto turns into NaN.
            if (valores.Count == 0) return null;
            return (valores.Min(), valores.Max());
        }

        private static void PintarAmbiente(Document documento, SpatialElementGeometryCalculator calculadora, Room room,
            ElementId material, bool muros)
        {
            // The solid comes from finish boundaries, and each of its faces maps to sub-faces of
            // the elements that bound the room.
            var resultado = calculadora.CalculateSpatialElementGeometry(room);
            var solido = resultado.GetGeometry();
            var caja = room.get_BoundingBox(null);
            if (caja == null) return;

            // zMin and zMax are the room's height band shrunk by Sonda at both ends; a room
            // shorter than twice Sonda collapses to a single height. CaraDelAmbiente clamps its
            // probe points into this band.
            double zMin = caja.Min.Z + Sonda;
            double zMax = Math.Max(zMin, caja.Max.Z - Sonda);
            var fase = FaseDe(documento, room);
            var vistas = new HashSet<string>();

            foreach (Face cara in solido.Faces)
            {
                foreach (var subcara in resultado.GetBoundaryFaceInfo(cara))
                {
                    // Bottom sub-faces are always painted and side sub-faces only when walls are
                    // requested; all other sub-face types are skipped.
                    if (subcara.SubfaceType != SubfaceType.Bottom && (subcara.SubfaceType != SubfaceType.Side || !muros))
                        continue;

                    var limite = subcara.SpatialBoundaryElement;
                    // Boundaries hosted in linked models are skipped.
                    if (limite == null || limite.LinkInstanceId != ElementId.InvalidElementId) continue;

                    var elemento = documento.GetElement(limite.HostElementId);
                    if (elemento == null || !EsPintable(elemento)) continue;
                    // Curtain walls are skipped even though the wall category is in Pintables.
                    if (elemento is Wall muro && muro.WallType?.Kind == WallKind.Curtain) continue;

                    var caraLimite = subcara.GetBoundingElementFace();
                    // vistas holds one key per element face, so a face reached through several
                    // sub-faces, or again as a column face, is painted only once.
                    if (caraLimite == null || !vistas.Add(ClaveCara(elemento.Id, caraLimite))) continue;

                    PintarCara(documento, room, fase, elemento, caraLimite, material, zMin, zMax);
                }
            }

            // With walls requested, column faces near the room are checked directly as well, not
            // only those reached as room boundaries.
            if (!muros) return;

            foreach (var columna in Columnas(documento, room))
            {
                foreach (var caraColumna in Caras(columna))
                {
                    var normal = NormalCentral(caraColumna);
                    // Only faces whose central normal is close to horizontal, that is the column's
                    // vertical sides, are considered.
                    if (normal == null || Math.Abs(normal.Z) > 0.1 || !vistas.Add(ClaveCara(columna.Id, caraColumna)))
                        continue;

                    PintarCara(documento, room, fase, columna, caraColumna, material, zMin, zMax);
                }
            }
        }

        private static void PintarCara(Document documento, Room room, Phase? fase, Element elemento, Face cara,
            ElementId material, double zMin, double zMax)
        {
            try
            {
                // A face already painted with a non-sector material keeps that paint; faces
                // painted with a sector material may be overwritten.
                if (documento.IsPainted(elemento.Id, cara)
                    && !EsMaterialSector(documento, documento.GetPaintedMaterial(elemento.Id, cara)))
                    return;
                // The face must pass the sampling test for this room, so a wall face shared by two
                // rooms is painted only for the room it faces.
                if (!CaraDelAmbiente(documento, room, fase, cara, zMin, zMax)) return;
                documento.Paint(elemento.Id, cara, material);
            }
            catch (Exception ex)
            {
                // Failures are logged per face, so the rest of the room is still painted.
                Diagnostics2.ErrorLogger.LogException(StringTable.GetString728(), StringTable.GetString744(), ex);
            }
        }

        /// <summary>
        /// Muestrea la cara en una grilla y comprueba que la mayoría de los puntos, desplazados
        /// según la normal, caigan dentro del propio ambiente y casi ninguno en otro.
        /// </summary>
        private static bool CaraDelAmbiente(Document documento, Room room, Phase? fase, Face cara, double zMin, double zMax)
        {
            var caja = cara.GetBoundingBox();
            var muestras = 0;
            var propias = 0;
            var ajenas = 0;

            for (var i = 0; i < Muestras; i++)
            {
                for (var j = 0; j < Muestras; j++)
                {
                    // Samples sit at the centres of a 6 by 6 grid over the face's UV box; points
                    // outside the trimmed face are skipped and not counted.
                    var uv = new UV(
                        caja.Min.U + (i + 0.5) / Muestras * (caja.Max.U - caja.Min.U),
                        caja.Min.V + (j + 0.5) / Muestras * (caja.Max.V - caja.Min.V));
                    if (!cara.IsInside(uv)) continue;

                    var normal = cara.ComputeNormal(uv).Normalize();
                    // Each point is pushed Sonda along the face normal and then its height is
                    // clamped into the room band, so a floor face probes just inside the room
                    // above it.
                    var punto = cara.Evaluate(uv) + normal * Sonda;
                    var consulta = new XYZ(punto.X, punto.Y, Math.Max(zMin, Math.Min(zMax, punto.Z)));
                    muestras++;

                    var encontrado = AmbienteEn(documento, consulta, fase);
                    if (encontrado != null && encontrado.Id == room.Id) propias++;
                    else if (encontrado != null) ajenas++;

                    // For faces that are not near-horizontal, when clamping moved the probe, the
                    // unclamped point is also tested. A different room found there adds a foreign
                    // hit, so a wall face reaching into another room above or below the band
                    // counts against this room.
                    if (Math.Abs(normal.Z) < 0.7 && Math.Abs(consulta.Z - punto.Z) > 1e-06)
                    {
                        var directo = AmbienteEn(documento, punto, fase);
                        if (directo != null && directo.Id != room.Id) ajenas++;
                    }
                }
            }

            // A face is accepted when at least half the counted samples fall in this room and
            // foreign hits are at most one in 25. With 36 samples, that means at least 18 own hits
            // and at most 1 foreign hit.
            return muestras > 0 && propias * 2 >= muestras && ajenas * 25 <= muestras;
        }

        /// <summary>
        /// Uses the room's phase when it is known, otherwise the lookup without a phase.
        /// </summary>
        private static Room? AmbienteEn(Document documento, XYZ punto, Phase? fase) =>
            fase != null ? documento.GetRoomAtPoint(punto, fase) : documento.GetRoomAtPoint(punto);

        private static Phase? FaseDe(Document documento, Room room)
        {
            // ROOM_PHASE is tried first, and ROOM_PHASE_ID only when that parameter is missing; an
            // id that does not resolve to a Phase gives null.
            var id = room.get_Parameter(BuiltInParameter.ROOM_PHASE)?.AsElementId()
                     ?? room.get_Parameter(BuiltInParameter.ROOM_PHASE_ID)?.AsElementId();
            return id == null ? null : documento.GetElement(id) as Phase;
        }

        private static void QuitarPintura(Document documento, Outline? zona, HashSet<ElementId> materiales)
        {
            // An empty material set returns at once without scanning any elements.
            if (materiales.Count == 0) return;

            var colector = new FilteredElementCollector(documento)
                .WherePasses(new ElementMulticategoryFilter(Pintables))
                .WhereElementIsNotElementType();
            // A null zone scans every paintable element in the document.
            if (zona != null)
                colector = colector.WherePasses(new BoundingBoxIntersectsFilter(zona));

            foreach (var elemento in colector.ToElements())
            {
                foreach (var cara in Caras(elemento))
                {
                    try
                    {
                        // Only paint made with one of the given materials is removed; all other
                        // paint stays.
                        if (documento.IsPainted(elemento.Id, cara)
                            && materiales.Contains(documento.GetPaintedMaterial(elemento.Id, cara)))
                            documento.RemovePaint(elemento.Id, cara);
                    }
                    catch (Exception ex)
                    {
                        Diagnostics2.ErrorLogger.LogException(StringTable.GetString728(), StringTable.GetString745(), ex);
                    }
                }
            }
        }

        private static Outline? Bloque(IEnumerable<Room> ambientes)
        {
            XYZ? minimo = null;
            XYZ? maximo = null;

            foreach (var room in ambientes)
            {
                var b = room.get_BoundingBox(null);
                if (b == null) continue;
                // Grows one box around all room boxes; rooms without a box are ignored, and null
                // is returned when none has one.
                minimo = minimo == null ? b.Min : new XYZ(Math.Min(minimo.X, b.Min.X), Math.Min(minimo.Y, b.Min.Y), Math.Min(minimo.Z, b.Min.Z));
                maximo = maximo == null ? b.Max : new XYZ(Math.Max(maximo.X, b.Max.X), Math.Max(maximo.Y, b.Max.Y), Math.Max(maximo.Z, b.Max.Z));
            }

            if (minimo == null || maximo == null) return null;
            // One foot of padding reaches elements that bound the rooms from just outside their
            // boxes.
            var holgura = new XYZ(1, 1, 1);
            return new Outline(minimo - holgura, maximo + holgura);
        }

        private static List<Element> Columnas(Document documento, Room room)
        {
            var caja = room.get_BoundingBox(null);
            if (caja == null) return new List<Element>();

            // Half a foot of padding reaches columns that sit on the room boundary.
            var holgura = new XYZ(0.5, 0.5, 0.5);
            var zona = new Outline(caja.Min - holgura, caja.Max + holgura);
            return new FilteredElementCollector(documento)
                .WherePasses(new ElementMulticategoryFilter(new List<BuiltInCategory>
                {
                    BuiltInCategory.OST_Columns, BuiltInCategory.OST_StructuralColumns
                }))
                .WhereElementIsNotElementType()
                .WherePasses(new BoundingBoxIntersectsFilter(zona))
                .ToList();
        }

        private static IEnumerable<Face> Caras(Element elemento)
        {
            // Faces are taken from Fine-detail geometry with references computed, and nested
            // instance geometry is walked through Solidos.
            var opciones = new Options
            {
                ComputeReferences = true,
                DetailLevel = ViewDetailLevel.Fine
            };
            var geometria = elemento.get_Geometry(opciones);
            if (geometria == null) yield break;

            foreach (var solido in Solidos(geometria))
            {
                foreach (Face cara in solido.Faces)
                    yield return cara;
            }
        }

        private static IEnumerable<Solid> Solidos(GeometryElement geometria)
        {
            foreach (var objeto in geometria)
            {
                // Solids with zero volume are skipped, and instance geometry is walked
                // recursively.
                if (objeto is Solid solido && solido.Volume > 0d)
                {
                    yield return solido;
                    continue;
                }

                if (objeto is GeometryInstance instancia)
                {
                    foreach (var interno in Solidos(instancia.GetInstanceGeometry()))
                        yield return interno;
                }
            }
        }

        private static XYZ? NormalCentral(Face cara)
        {
            try
            {
                var caja = cara.GetBoundingBox();
                // Returns the normal at the centre of the face's UV box; errors give null, and the
                // caller then skips the face.
                return cara.ComputeNormal((caja.Min + caja.Max) / 2d);
            }
            catch (Exception ex)
            {
                Diagnostics2.ErrorLogger.LogException(StringTable.GetString728(), StringTable.GetString746(), ex);
                return null;
            }
        }

        private static bool EsPintable(Element elemento)
        {
            var categoria = elemento.Category;
            if (categoria == null) return false;

            // Category ids are compared as numbers against the Pintables enum values; elements
            // without a category are never paintable.
            long id = ModelExtensions.ElementIdToLong(categoria.Id);
            return Pintables.Any(c => (int)c == id);
        }

        private static string ClaveCara(ElementId id, Face cara)
        {
            var caja = cara.GetBoundingBox();
            var centro = cara.Evaluate((caja.Min + caja.Max) / 2d);
            // The key combines the element id, the face's central point and its area, formatted
            // with the invariant culture so it does not depend on the user's culture.
            return string.Format(CultureInfo.InvariantCulture, StringTable.GetString747(),
                ModelExtensions.ElementIdToLong(id), centro.X, centro.Y, centro.Z, cara.Area);
        }

        /// <summary>
        /// DirectShapes are keyed by ApplicationDataId, a room UniqueId possibly followed by the
        /// walls suffix. Only shapes with the expected ApplicationId and a non-empty data id count,
        /// and among duplicates the first is kept.
        /// </summary>
        private static Dictionary<string, DirectShape> LeerFirmas(Document documento) =>
            new FilteredElementCollector(documento)
                .OfClass(typeof(DirectShape))
                .Cast<DirectShape>()
                .Where(d => d.ApplicationId == StringTable.CachedText7998() && !string.IsNullOrEmpty(d.ApplicationDataId))
                .GroupBy(d => d.ApplicationDataId)
                .ToDictionary(g => g.Key, g => g.First());

        private static void BorrarFirmas(Document documento, HashSet<string> uniqueIds)
        {
            foreach (var firma in LeerFirmas(documento))
            {
                // The suffix is stripped, so both the room marker and its walls marker are deleted
                // when the room is in the set.
                if (!uniqueIds.Contains(SinSufijo(firma.Key))) continue;

                try
                {
                    // A marker that cannot be deleted is logged and left in place.
                    documento.Delete(firma.Value.Id);
                }
                catch (Exception ex)
                {
                    Diagnostics2.ErrorLogger.LogException(StringTable.GetString728(), StringTable.GetString748(), ex);
                }
            }
        }

        /// <summary>
        /// Keys without the suffix are returned unchanged.
        /// </summary>
        private static string SinSufijo(string clave) =>
            clave.EndsWith(StringTable.GetString726(), StringComparison.Ordinal)
                ? clave.Substring(0, clave.Length - StringTable.GetString726().Length)
                : clave;

        private static void EscribirCaption(Material material, Room room, AmbienteSector ambiente, bool muros)
        {
            var parametro = material.get_Parameter(BuiltInParameter.ALL_MODEL_DESCRIPTION);
            // A missing or read-only description parameter leaves the caption unchanged.
            if (parametro == null || parametro.IsReadOnly) return;

            // The base color and the intensity are stored separately rather than ColorFinal, which
            // lets BuildSectorState and ParsearColor restore both.
            var color = ambiente.Color;
            parametro.Set(string.Format(StringTable.GetString749(), Etiqueta(room), color.R, color.G, color.B,
                ambiente.Intensidad, muros ? StringTable.GetString750() : StringTable.DecodedString168()));
        }

        /// <summary>
        /// Joins the number and the name with a separator and trims the result.
        /// </summary>
        private static string Etiqueta(Room room) =>
            string.Concat(room.Number, StringTable.DecodedString199(),
                room.get_Parameter(BuiltInParameter.ROOM_NAME)?.AsString()).Trim();

        private static bool ParsearColor(string? texto, out Color color, out int intensidad, out bool muros)
        {
            // Defaults are set first, so whenever false is returned the caller gets the default
            // color, the default intensity and no walls.
            color = default;
            intensidad = IntensidadInicial;
            muros = false;
            if (string.IsNullOrEmpty(texto)) return false;

            var coincidencia = Firma.Match(texto);
            if (!coincidencia.Success) return false;

            var hex = coincidencia.Groups[1].Value;
            // Group 1 is read as three two-digit hex pairs, for red, green and blue.
            color = Color.FromRgb(
                Convert.ToByte(hex.Substring(0, 2), 16),
                Convert.ToByte(hex.Substring(2, 2), 16),
                Convert.ToByte(hex.Substring(4, 2), 16));
            // The intensity is clamped into 0 to 100, so a stored 140 reads as 100.
            intensidad = Math.Max(0, Math.Min(100, int.Parse(coincidencia.Groups[2].Value, CultureInfo.InvariantCulture)));
            // The walls flag is true only when group 3 equals the walls marker text exactly.
            muros = coincidencia.Groups[3].Value == StringTable.GetString750();
            return true;
        }

        /// <summary>
        /// True only for a material whose name carries the sector prefix; any other element id
        /// gives false.
        /// </summary>
        private static bool EsMaterialSector(Document documento, ElementId id) =>
            documento.GetElement(id) is Material material
            && material.Name.StartsWith(StringTable.GetString725(), StringComparison.Ordinal);

        /// <summary>
        /// Keyed by full material name (prefix plus room UniqueId); among duplicate names the first
        /// material is kept.
        /// </summary>
        private static Dictionary<string, Material> LeerMateriales(Document documento) =>
            new FilteredElementCollector(documento)
                .OfClass(typeof(Material))
                .Cast<Material>()
                .Where(m => m.Name.StartsWith(StringTable.GetString725(), StringComparison.Ordinal))
                .GroupBy(m => m.Name)
                .ToDictionary(g => g.Key, g => g.First());

        /// <summary>
        /// Returns sector materials whose UniqueId part no longer resolves to a Room.
        /// </summary>
        private static List<ElementId> MaterialesHuerfanos(Document documento, Dictionary<string, Material> materiales) =>
            materiales.Values
                .Where(m => !(documento.GetElement(m.Name.Substring(StringTable.GetString725().Length)) is Room))
                .Select(m => m.Id)
                .ToList();

        private static Material ObtenerMaterial(Document documento, string uniqueId, ElementId patron,
            Dictionary<string, Material> materiales)
        {
            var nombre = StringTable.GetString725() + uniqueId;
            // Existing materials are reused as they are; color and pattern are set afterwards by
            // AplicarColor.
            if (materiales.TryGetValue(nombre, out var existente)) return existente;

            var material = (Material)documento.GetElement(Material.Create(documento, nombre));
            // New materials are opaque, shaded by their own color rather than the render
            // appearance, and get the solid pattern when the document has one.
            material.Transparency = 0;
            material.UseRenderAppearanceForShading = false;
            if (patron != ElementId.InvalidElementId)
            {
                material.SurfaceForegroundPatternId = patron;
                material.CutForegroundPatternId = patron;
            }

            // The new material is added to the caller's dictionary, so later lookups in the same
            // run find it.
            materiales[nombre] = material;
            return material;
        }

        private static void AplicarColor(Material material, Color valor, ElementId patron)
        {
            var color = new Autodesk.Revit.DB.Color(valor.R, valor.G, valor.B);
            // The same color goes to shading and to both surface and cut patterns; the pattern is
            // reset only when it differs from the solid one.
            material.Color = color;
            material.SurfaceForegroundPatternColor = color;
            material.CutForegroundPatternColor = color;
            if (patron != ElementId.InvalidElementId && material.SurfaceForegroundPatternId != patron)
            {
                material.SurfaceForegroundPatternId = patron;
                material.CutForegroundPatternId = patron;
            }
        }

        private static void ActualizarEsquemas(Document documento, IEnumerable<(AmbienteSector, Room)> pares, ElementId patron)
        {
            var categoria = new ElementId(BuiltInCategory.OST_Rooms);

            // Pairs are grouped by level so each level's scheme is fetched once; groups whose key
            // is not a Level are skipped.
            foreach (var grupo in pares.GroupBy(p => p.Item2.LevelId))
            {
                if (!(documento.GetElement(grupo.Key) is Level nivel)) continue;

                try
                {
                    var esquema = ObtenerEsquema(documento, nivel, categoria);
                    // A level with no scheme available, or with a scheme not keyed by text values,
                    // is left alone.
                    if (esquema == null || esquema.StorageType != StorageType.String) continue;

                    // Entries are read once and matched by room number; rooms without a number get
                    // no entry.
                    var entradas = esquema.GetEntries();
                    foreach (var (ambiente, room) in grupo)
                    {
                        var numero = room.Number ?? string.Empty;
                        if (numero.Length == 0) continue;

                        try
                        {
                            var color = ambiente.ColorFinal;
                            var caption = Etiqueta(room);
                            var entrada = entradas.FirstOrDefault(e => e.GetStringValue() == numero);

                            // A missing entry is added as visible, with the final color, the solid
                            // pattern and the room label as caption.
                            if (entrada == null)
                            {
                                var nueva = new ColorFillSchemeEntry(StorageType.String);
                                nueva.SetStringValue(numero);
                                nueva.Color = new Autodesk.Revit.DB.Color(color.R, color.G, color.B);
                                if (patron != ElementId.InvalidElementId) nueva.FillPatternId = patron;
                                nueva.IsVisible = true;
                                EscribirCaptionEntrada(nueva, caption);
                                esquema.AddEntry(nueva);
                                continue;
                            }

                            var actual = entrada.Color;
                            // An entry that already matches color, pattern, visibility and caption
                            // is not rewritten; any other entry is updated in place.
                            bool igual = actual.IsValid && actual.Red == color.R && actual.Green == color.G && actual.Blue == color.B
                                         && (patron == ElementId.InvalidElementId || entrada.FillPatternId == patron)
                                         && entrada.IsVisible && entrada.Caption == caption;
                            if (igual) continue;

                            entrada.Color = new Autodesk.Revit.DB.Color(color.R, color.G, color.B);
                            if (patron != ElementId.InvalidElementId) entrada.FillPatternId = patron;
                            entrada.IsVisible = true;
                            EscribirCaptionEntrada(entrada, caption);
                            esquema.UpdateEntry(entrada);
                        }
                        catch (Exception ex)
                        {
                            Diagnostics2.ErrorLogger.LogException(StringTable.GetString728(), StringTable.GetString751(), ex);
                        }
                    }

                    // After the entries are written, the scheme is assigned to that level's plan
                    // views.
                    AsignarEsquema(documento, nivel, esquema, categoria);
                }
                catch (Exception ex)
                {
                    Diagnostics2.ErrorLogger.LogException(StringTable.GetString728(), StringTable.GetString751(), ex);
                }
            }
        }

        private static void EscribirCaptionEntrada(ColorFillSchemeEntry entrada, string caption)
        {
            try
            {
                // Writes only when the caption differs; a rejected caption is logged without
                // stopping the entry update.
                if (entrada.Caption != caption) entrada.Caption = caption;
            }
            catch (Exception ex)
            {
                Diagnostics2.ErrorLogger.LogException(StringTable.GetString728(), StringTable.GetString752(), ex);
            }
        }

        private static ColorFillScheme? ObtenerEsquema(Document documento, Level nivel, ElementId categoria)
        {
            var nombre = StringTable.GetString753() + nivel.Name;
            var esquemas = new FilteredElementCollector(documento)
                .OfClass(typeof(ColorFillScheme))
                .Cast<ColorFillScheme>()
                .Where(s => s.CategoryId == categoria)
                .ToList();
            // The level's scheme is found by exact name among room schemes. If it is missing, the
            // first room scheme is duplicated as a template; with no room scheme at all, or an
            // invalid name, the result is null.
            var esquema = esquemas.FirstOrDefault(s => s.Name == nombre);

            if (esquema == null)
            {
                var plantilla = esquemas.FirstOrDefault();
                if (plantilla == null || !plantilla.IsValidSchemeName(nombre)) return null;

                esquema = documento.GetElement(plantilla.Duplicate(nombre)) as ColorFillScheme;
                if (esquema == null) return null;

                // The title of a new scheme shows the level name.
                esquema.Title = string.Format(Lang.Get(StringTable.GetString736()), nivel.Name);
            }

            var parametro = new ElementId(BuiltInParameter.ROOM_NUMBER);
            // The scheme is switched to the room number parameter when it is not already using it
            // and that parameter is accepted.
            if (esquema.ParameterDefinition != parametro && esquema.IsValidParameterDefinitionId(parametro))
                esquema.ParameterDefinition = parametro;
            return esquema;
        }

        private static void AsignarEsquema(Document documento, Level nivel, ColorFillScheme esquema, ElementId categoria)
        {
            foreach (var plano in new FilteredElementCollector(documento).OfClass(typeof(ViewPlan)).Cast<ViewPlan>())
            {
                // Only non-template architectural or coordination floor plans of this level are
                // considered.
                if (plano.IsTemplate || !TryGetPlanLevel(plano, out var nivelPlano) || nivelPlano!.Id != nivel.Id)
                    continue;

                try
                {
                    var actual = plano.GetColorFillSchemeId(categoria);
                    if (actual == esquema.Id) continue;
                    // A view using a scheme that is not a sector scheme keeps it; only views with
                    // no scheme or with a sector scheme are switched.
                    if (actual != ElementId.InvalidElementId && !EsEsquemaSector(documento, actual)) continue;

                    plano.SetColorFillSchemeId(categoria, esquema.Id);
                }
                catch (Exception ex)
                {
                    Diagnostics2.ErrorLogger.LogException(StringTable.GetString728(), StringTable.GetString754(), ex);
                }
            }
        }

        private static bool EsEsquemaSector(Document documento, ElementId id) =>
            documento.GetElement(id) is ColorFillScheme esquema
            && esquema.Name.StartsWith(StringTable.GetString753(), StringComparison.Ordinal);

        private static bool HayEsquemas(Document documento, ElementId? nivel)
        {
            return new FilteredElementCollector(documento)
                .OfClass(typeof(ColorFillScheme))
                .Cast<ColorFillScheme>()
                .Any(s =>
                {
                    // Any sector scheme counts when no level is given; otherwise only the scheme
                    // named after that level counts.
                    if (!s.Name.StartsWith(StringTable.GetString753(), StringComparison.Ordinal)) return false;
                    if (nivel == null) return true;
                    return documento.GetElement(nivel) is Level level
                           && s.Name == StringTable.GetString753() + level.Name;
                });
        }

        private static void LimpiarEsquemas(Document documento, ElementId? nivel)
        {
            var categoria = new ElementId(BuiltInCategory.OST_Rooms);

            foreach (var plano in new FilteredElementCollector(documento).OfClass(typeof(ViewPlan)).Cast<ViewPlan>())
            {
                // With a level given, every non-template plan generated from it is cleared,
                // whatever its type or discipline; without a level, all plans are cleared.
                if (plano.IsTemplate || nivel != null && plano.GenLevel?.Id != nivel) continue;

                try
                {
                    if (EsEsquemaSector(documento, plano.GetColorFillSchemeId(categoria)))
                        plano.SetColorFillSchemeId(categoria, ElementId.InvalidElementId);
                }
                catch (Exception ex)
                {
                    Diagnostics2.ErrorLogger.LogException(StringTable.GetString728(), StringTable.GetString755(), ex);
                }
            }

            // Afterwards every sector scheme not used by any non-template plan is deleted,
            // including schemes of other levels that were already unused.
            var enUso = new FilteredElementCollector(documento)
                .OfClass(typeof(ViewPlan))
                .Cast<ViewPlan>()
                .Where(v => !v.IsTemplate)
                .Select(v => v.GetColorFillSchemeId(categoria))
                .ToHashSet();
            var sobrantes = new FilteredElementCollector(documento)
                .OfClass(typeof(ColorFillScheme))
                .Cast<ColorFillScheme>()
                .Where(s => s.Name.StartsWith(StringTable.GetString753(), StringComparison.Ordinal) && !enUso.Contains(s.Id))
                .Select(s => s.Id)
                .ToList();
            if (sobrantes.Count > 0) documento.Delete(sobrantes);
        }

        private static ElementId TipoRegion(Document documento, Color color, ElementId patron, Dictionary<string, ElementId> cache)
        {
            var nombre = NombreRegion(color);
            // Types are cached per color name within one legend, and an existing type with that
            // name is reused unchanged.
            if (cache.TryGetValue(nombre, out var id)) return id;

            var tipos = new FilteredElementCollector(documento)
                .OfClass(typeof(FilledRegionType))
                .Cast<FilledRegionType>()
                .ToList();
            var tipo = tipos.FirstOrDefault(t => t.Name == nombre);

            if (tipo == null)
            {
                // A new type copies the first filled-region type in the document and gets the
                // solid pattern, the color, no background pattern and no masking.
                tipo = (FilledRegionType)tipos.First().Duplicate(nombre);
                if (patron != ElementId.InvalidElementId) tipo.ForegroundPatternId = patron;
                tipo.ForegroundPatternColor = new Autodesk.Revit.DB.Color(color.R, color.G, color.B);
                tipo.BackgroundPatternId = ElementId.InvalidElementId;
                tipo.IsMasking = false;
            }

            cache[nombre] = tipo.Id;
            return tipo.Id;
        }

        private static View CrearVista(Document documento, string nombre)
        {
            View vista;
            var leyenda = new FilteredElementCollector(documento)
                .OfClass(typeof(View))
                .Cast<View>()
                .FirstOrDefault(v => v.ViewType == ViewType.Legend && !v.IsTemplate
                                     && v.CanViewBeDuplicated(ViewDuplicateOption.Duplicate));

            // An existing legend view that can be duplicated is copied so the result is a legend;
            // when there is none, a drafting view is created instead.
            if (leyenda != null)
            {
                vista = (View)documento.GetElement(leyenda.Duplicate(ViewDuplicateOption.Duplicate));
            }
            else
            {
                var tipo = new FilteredElementCollector(documento)
                    .OfClass(typeof(ViewFamilyType))
                    .Cast<ViewFamilyType>()
                    .First(t => t.ViewFamily == ViewFamily.Drafting);
                vista = ViewDrafting.Create(documento, tipo.Id);
            }

            var nombres = new FilteredElementCollector(documento)
                .OfClass(typeof(View))
                .Cast<View>()
                .Select(v => v.Name)
                .ToHashSet();
            var final = nombre;
            // A counter starting at 2 is added to the name until it clashes with no existing view
            // name.
            for (var i = 2; nombres.Contains(final); i++)
                final = string.Format(StringTable.GetString551(), nombre, i);

            vista.Name = final;
            return vista;
        }

        /// <summary>
        /// Returns the first solid drafting fill pattern, or InvalidElementId, which callers treat
        /// as leaving patterns unchanged.
        /// </summary>
        private static ElementId PatronSolido(Document documento) =>
            new FilteredElementCollector(documento)
                .OfClass(typeof(FillPatternElement))
                .Cast<FillPatternElement>()
                .FirstOrDefault(p => p.GetFillPattern().IsSolidFill && p.GetFillPattern().Target == FillPatternTarget.Drafting)
                ?.Id ?? ElementId.InvalidElementId;

        private static string NombreRegion(Color color) =>
            string.Format(StringTable.GetString756(), StringTable.GetString725(), color.R, color.G, color.B);

        private static Color DesdeHsl(double tono, double saturacion, double luminosidad)
        {
            // Standard HSL-to-RGB conversion. For lightness 0.5 and saturation 0.78, q = 0.89 and
            // p = 0.11, and each channel samples the hue shifted by a third.
            double q = luminosidad < 0.5 ? luminosidad * (1d + saturacion) : luminosidad + saturacion - luminosidad * saturacion;
            double p = 2d * luminosidad - q;
            return Color.FromRgb(
                Canal(p, q, tono + 0.3333333333333333),
                Canal(p, q, tono),
                Canal(p, q, tono - 0.3333333333333333));
        }

        private static byte Canal(double p, double q, double t)
        {
            // The shifted hue is wrapped once into [0, 1]. The piecewise ramp then rises, holds at
            // q, falls, and rests at p; the value is clamped and scaled to 0 to 255, so p = 0.11
            // gives 28.
            if (t < 0d) t++;
            if (t > 1d) t--;
            double valor = t < 0.16666666666666666 ? p + (q - p) * 6d * t
                : t < 0.5 ? q
                : t < 0.6666666666666666 ? p + (q - p) * (0.6666666666666666 - t) * 6d
                : p;
            return (byte)Math.Round(Math.Max(0d, Math.Min(1d, valor)) * 255d);
        }

        private static void ConfigurarFallos(Transaction transaccion)
        {
            // Every transaction here gets the same preprocessor and clears failures after
            // rollback, so warnings do not stop batch work and errors undo the transaction.
            var opciones = transaccion.GetFailureHandlingOptions();
            opciones.SetFailuresPreprocessor(new FailureHandler());
            opciones.SetClearAfterRollback(true);
            transaccion.SetFailureHandlingOptions(opciones);
        }

        private static void Confirmar(Transaction transaccion)
        {
            // A commit that does not end Committed is turned into an exception with a localized
            // message.
            if (transaccion.Commit() != TransactionStatus.Committed)
                throw new InvalidOperationException(Lang.Get(StringTable.GetString757()));
        }

        /// <summary>
        /// One room-boundary piece along a wall axis, the input for cut detection.
        /// </summary>
        private sealed class WallSegment
        {
            /// <summary>
            /// +1 or −1, for the wall face the room lies on.
            /// </summary>
            public int Lado;
            /// <summary>
            /// Desde and Hasta are distances from the axis start, with Desde below Hasta.
            /// </summary>
            public double Desde;
            public double Hasta;
            /// <summary>
            /// Axis length taken by the neighboring boundary element at each end, or NaN when the
            /// neighbor is the same wall.
            /// </summary>
            public double AnchoDesde;
            public double AnchoHasta;
            /// <summary>
            /// The room this segment bounds; CortesCandidatos compares it to decide whether a
            /// boundary separates two rooms.
            /// </summary>
            public ElementId Ambiente = ElementId.InvalidElementId;
        }

        /// <summary>
        /// Descarta las advertencias de la transacción y la revierte ante cualquier error.
        /// </summary>
        private sealed class FailureHandler : IFailuresPreprocessor
        {
            public FailureProcessingResult PreprocessFailures(FailuresAccessor accesor)
            {
                try
                {
                    var mensajes = accesor.GetFailureMessages();
                    // With no messages, the transaction continues untouched.
                    if (mensajes.Count == 0) return FailureProcessingResult.Continue;

                    foreach (var mensaje in mensajes)
                    {
                        var severidad = mensaje.GetSeverity();
                        // Any failure above warning level rolls the whole transaction back.
                        if (severidad != FailureSeverity.Warning && severidad != FailureSeverity.None)
                            return FailureProcessingResult.ProceedWithRollBack;
                    }

                    // Only warnings remain at this point; they are deleted and the transaction
                    // continues.
                    accesor.DeleteAllWarnings();
                    return FailureProcessingResult.Continue;
                }
                catch (Exception ex)
                {
                    // An exception while inspecting failures is treated like an error and rolls
                    // back.
                    Diagnostics2.ErrorLogger.LogException(StringTable.GetString728(), StringTable.CachedText7996(), ex);
                    return FailureProcessingResult.ProceedWithRollBack;
                }
            }
        }
    }
}

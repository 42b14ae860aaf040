/*
 * Places each room's chosen furniture layout into the model and can delete earlier placements.
 * PlaceRooms first maps every distinct model that needs a family to a type: it tries
 * SymbolMatcher.FindSymbol when usarPlantilla is set, and FurnitureFamilyBuilder otherwise. It
 * then walks the rooms, each in its own transaction, clearing stamped instances with
 * DeleteRoomFurniture and placing pieces through Colocar. All room transactions sit in one
 * transaction group that is assimilated at the end, so the whole run undoes as a single step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using MelmeBex.Syneno.Motor;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Structure;
using App.Resources;
using Diagnostics2;

namespace Floorplan
{
    /// <summary>
    /// Coloca el amueblamiento en Revit. Cada familia se busca primero en la
    /// plantilla activa por su nombre y dimensiones; si no está, se resuelve
    /// por el constructor de familias.
    /// </summary>
    public static class FurniturePlacer
    {
        /// <summary>Sello que identifica a las familias creadas por el motor (sin localizar).</summary>
        public const string Marca = "ARK-ING";
        /// <summary>
        /// Metres to feet, since piece centres are metric and Revit's internal length unit is the
        /// foot; a centre at 2 m becomes 6.5617 ft.
        /// </summary>
        private const double Pies = 3.280839895013123;

        /// <summary>Indica si el elemento fue colocado por SYNENO (comentario con el sello).</summary>
        public static bool IsSynenoElement(Element e)
        {
            // A missing comments parameter gives null and the element counts as not placed by the
            // engine; the prefix test is ordinal, so it is case-sensitive and culture-independent.
            string comentarios = e.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.AsString();
            return comentarios != null && comentarios.StartsWith(StringTable.LookupString6587(), StringComparison.Ordinal);
        }

        /// <summary>Coloca los elegidos, cada ambiente en su propia transacción.</summary>
        public static LayoutStats PlaceRooms(Autodesk.Revit.ApplicationServices.Application app, Document doc, IReadOnlyList<(RoomRecord ambiente, LayoutCandidate manifiesto)> elegidos, bool usarPlantilla,
                                               Action<string> progreso = null)
        {
            var r = new LayoutStats();
            // Returning before the group starts means an empty list leaves no undo entry and all
            // counts at zero.
            if (elegidos.Count == 0) return r;
            using (var grupo = new TransactionGroup(doc, string.Format(StringTable.LookupString6588(), elegidos.Count)))
            {
                grupo.Start();
                // One type per distinct model, shared by all rooms; a null value records a failed
                // resolution, so the room loop skips that model without retrying. Dimensiones
                // holds the matched type's bounding-box centre in feet, or XYZ.Zero for builder
                // types, and Colocar uses it as an offset.
                var mapa = new Dictionary<FurnitureItem, (FamilySymbol Tipo, XYZ Dimensiones)?>();
                // Resolution runs once per model for the whole batch and before any room
                // transaction opens, because matching may open its own transaction to activate a
                // symbol; models with CreaFamilia false are never placed.
                foreach (var modelo in elegidos.SelectMany(e => e.manifiesto.Piezas).Select(p => p.Modelo)
                                          .Distinct().Where(m => m.CreaFamilia))
                {
                    progreso?.Invoke(StringTable.LookupString6589() + modelo.Nombre.ToLowerInvariant() + StringTable.DecodedString199() + modelo.Medidas
                                                + StringTable.GetCachedString1146());
                    (FamilySymbol Tipo, XYZ Dimensiones)? existente =
                        usarPlantilla ? SymbolMatcher.FindSymbol(doc, modelo) : null;
                    if (existente.HasValue)
                    {
                        mapa[modelo] = existente.Value;
                        continue;
                    }
                    var tipo = FurnitureFamilyBuilder.ResolveFamilySymbol(app, doc, modelo, out var nota);
                    // The builder's note goes into the warning; the model stays mapped to null.
                    mapa[modelo] = tipo is null ? ((FamilySymbol, XYZ)?)null : (tipo, XYZ.Zero);
                    if (tipo is null)
                        r.Avisos.Add(modelo.Nombre + StringTable.DecodedString199() + modelo.Medidas + StringTable.DecodedString180() + nota);
                }
                foreach (var (f, m) in elegidos)
                {
                    progreso?.Invoke(StringTable.LookupString6590() + f.Etiqueta + StringTable.GetCachedString1146());
                    using (var tx = new Transaction(doc, StringTable.LookupString6591() + f.Etiqueta))
                    {
                        // Warnings raised at commit are deleted by FailureWarningSuppressor so
                        // they don't halt the batch; errors are still processed.
                        var opciones = tx.GetFailureHandlingOptions();
                        opciones.SetFailuresPreprocessor(new FailureWarningSuppressor());
                        tx.SetFailureHandlingOptions(opciones);
                        tx.Start();
                        try
                        {
                            // Stamped instances already in this room are removed in the same
                            // transaction, so a rerun replaces rather than duplicates, and a
                            // rollback brings them back.
                            r.Borrados += DeleteRoomFurniture(doc, f);
                            var nivel = doc.GetElement(f.NivelId) as Level;
                            // Without a level nothing can be placed, so the room's deletions are
                            // rolled back as well.
                            if (nivel is null)
                            {
                                r.Avisos.Add(f.Etiqueta + StringTable.LookupString6592());
                                tx.RollBack();
                                continue;
                            }
                            foreach (var p in m.Piezas.Where(p => p.Modelo.CreaFamilia))
                            {
                                // Unmapped or unresolved models are skipped silently here, since
                                // the mapping pass already warned about them.
                                if (!mapa.TryGetValue(p.Modelo, out var asig) || asig is null) continue;
                                var inst = Colocar(doc, f, nivel, p, asig.Value.Tipo, asig.Value.Dimensiones);
                                if (inst is null) { r.Avisos.Add(f.Etiqueta + StringTable.LookupString6593() + p.Modelo.Nombre.ToLowerInvariant() + StringTable.GetCachedString1038()); continue; }
                                r.Colocados++;
                                // DeMisFamilias counts placed pieces whose family name lacks the
                                // prefix that SymbolMatcher also rejects.
                                if (!asig.Value.Tipo.FamilyName.StartsWith(StringTable.LookupString6594(), StringComparison.Ordinal))
                                    r.DeMisFamilias++;
                            }
                            if (tx.Commit() == TransactionStatus.Committed) r.Ambientes++;
                            else r.Avisos.Add(f.Etiqueta + StringTable.LookupString6595());
                        }
                        catch (Exception ex)
                        {
                            // The exception can arise before Start or after Commit, so rollback is
                            // tried only while the transaction is still open.
                            if (tx.HasStarted() && !tx.HasEnded()) tx.RollBack();
                            r.Avisos.Add(f.Etiqueta + StringTable.DecodedString180() + ex.Message);
                            ErrorLogger.LogException(StringTable.LookupString6596(), StringTable.LookupString6597(), StringTable.LookupString6598() + f.Etiqueta + StringTable.DecodedString180() + ex.Message, ex);
                        }
                    }
                }
                // Merges every room transaction, and any activation transactions from matching,
                // into one undo step under the group's name.
                grupo.Assimilate();
                return r;
            }
        }

        /// <summary>Pieza sin girar, centrada en el origen: el giro y el desplazamiento al
        /// sitio caen sobre las cuatro esquinas por igual, así no se acumula redondeo.</summary>
        private static FamilyInstance Colocar(Document doc, RoomRecord f, Level nivel, PlacedPiece p, FamilySymbol tipo, XYZ dimensiones)
        {
            double a = p.Caja.Angulo;
            double ca = Math.Cos(a), sa = Math.Sin(a);
            // The type's box centre is rotated by the piece angle and then subtracted, so rotating
            // the instance about its insertion point brings the centre onto the piece. At 90° an
            // offset (0.5, 0.2) becomes (−0.2, 0.5); a centre at (2, 1) m, i.e. (6.5617, 3.2808)
            // ft, gives the point (6.7617, 2.7808).
            var desde = new XYZ(dimensiones.X * ca - dimensiones.Y * sa,
                                dimensiones.X * sa + dimensiones.Y * ca, 0);
            var punto = new XYZ(p.Caja.Centro.X * Pies - desde.X,
                                p.Caja.Centro.Y * Pies - desde.Y, f.DesfasePies);
            var inst = doc.Create.NewFamilyInstance(punto, tipo, nivel, StructuralType.NonStructural);
            if (inst is null) return null;
            // Angles within 1e-6 rad of zero skip rotation; the vertical axis through the
            // insertion point keeps that point fixed.
            if (Math.Abs(a) > 1e-6)
            {
                var eje = Line.CreateBound(new XYZ(punto.X, punto.Y, 0), new XYZ(punto.X, punto.Y, 1));
                ElementTransformUtils.RotateElement(doc, inst.Id, eje, a);
            }
            Parameter dt = inst.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
            // This comment text is what later lookups test by prefix; a read-only or missing
            // parameter leaves the instance unstamped.
            if (dt != null && !dt.IsReadOnly) dt.Set(StringTable.LookupString6591() + f.Etiqueta);
            Parameter fase = inst.get_Parameter(BuiltInParameter.PHASE_CREATED);
            // A rejected phase is only logged, and the instance is kept with its default phase.
            if (fase != null && !fase.IsReadOnly && f.FaseId != ElementId.InvalidElementId)
            {
                try { fase.Set(f.FaseId); }
                catch (Exception ex) { ErrorLogger.LogException(StringTable.LookupString6596(), StringTable.LookupString6599(), ex); }
            }
            return inst;
        }

        /// <summary>Borra el amueblamiento de una estancia; sin estancia, los de cualquier
        /// estancia.</summary>
        public static int DeleteRoomFurniture(Document doc, RoomRecord ambiente)
        {
            // With a null record, or a RoomId that doesn't resolve to a Room, sala is null and
            // every stamped instance in the document is selected.
            Room sala = ambiente is null ? null : doc.GetElement(ambiente.RoomId) as Room;
            Level nivel = sala is null ? null : doc.GetElement(sala.LevelId) as Level;
            // IsPointInRoom needs a point within the room's height, so the test height is level
            // elevation plus room offset plus one foot; a level at 10 ft with no offset tests at
            // 11 ft.
            double z = (nivel?.Elevation ?? 0) + (ambiente?.DesfasePies ?? 0) + 1.0;
            // Only point-located instances can be inside a room; instances with other locations
            // are never removed when a room is given.
            var viejos = new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>()
                .Where(IsSynenoElement)
                .Where(i => sala is null || (i.Location is LocationPoint p && sala.IsPointInRoom(new XYZ(p.Point.X, p.Point.Y, z))))
                .Select(i => i.Id).ToList();
            if (viejos.Count > 0) doc.Delete(viejos);
            return viejos.Count;
        }

        /// <summary>
        /// Opens its own transaction, so it must be called with none open; a null list clears every
        /// stamped instance, and the result is the sum over rooms.
        /// </summary>
        public static int DeleteRoomFurniture(Document doc, IReadOnlyList<RoomRecord> ambientes)
        {
            using (var t = new Transaction(doc, StringTable.LookupString6600()))
            {
                t.Start();
                int n = ambientes == null ? DeleteRoomFurniture(doc, (RoomRecord)null) : ambientes.Sum(a => DeleteRoomFurniture(doc, a));
                t.Commit();
                return n;
            }
        }

        /// <summary>
        /// Deletes every warning and lets processing continue, leaving errors in place.
        /// </summary>
        private sealed class FailureWarningSuppressor : IFailuresPreprocessor
        {
            public FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor)
            {
                foreach (var f in failuresAccessor.GetFailureMessages())
                    if (f.GetSeverity() == FailureSeverity.Warning) failuresAccessor.DeleteWarning(f);
                return FailureProcessingResult.Continue;
            }
        }
    }
}

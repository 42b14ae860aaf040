/*
 * Plans and applies earthworks for one terrain element: it obtains the natural ground, computes
 * cut, fill and trench volumes from the selected pieces, and then optionally reshapes the terrain,
 * cuts structures into it with void families, and creates quantity shapes and schedules.
 * BuildEarthworkPlan only computes. ExecuteEarthworkReport calls it, then runs each change as a
 * named transaction inside one transaction group, which is merged into a single undo entry at the
 * end. State between runs is kept in the excavation record stored on the terrain: the natural mesh
 * and the ids of solid cutters. RefreshNaturalSurface uses that record to strip all cuts and put
 * the stored natural mesh back.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Addin.BrickPlacement;
using Annotations;
using App.BrickEdges;
using App.Resources;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using MelmeBex.Services.Cuantificacion;
using Finishes;
using ViewTemplateDefaults;

namespace Excavation;

/// <summary>
/// Calcula el movimiento de tierras de las plataformas sobre el terreno, ajusta la superficie,
/// excava las estructuras con familias vacías y crea los sólidos y tablas de metrado.
/// </summary>
public static class EarthworkCalculator
{
    public const string NombreOperacion = "EVVILIN — Movimiento de tierras";

    /// <summary>
    /// Devuelve la superficie natural: la guardada en el terreno (<paramref name="desdeRespaldo"/> = true)
    /// o, si no, la leída del terreno sin cortes.
    /// </summary>
    public static TriangleMesh2 ResolveNaturalSurface(
        Document doc,
        Element terreno,
        out bool desdeRespaldo)
    {
        // A stored natural mesh always wins, so later runs measure against the ground as it was
        // before the first run, not against terrain that was already reshaped.
        var estado = ExcavationStorage.ReadRecord(terreno);
        if (estado?.Natural != null)
        {
            desdeRespaldo = true;
            return estado.Natural;
        }

        desdeRespaldo = false;

        // Si hay algo de la corrida anterior, hay que deshacerlo antes de leer la banda.
        var excavadores = GetExcavatorIds(terreno);
        var cortes = GetCuttingVoids(terreno);
        // Sampling directly is used when nothing cuts the terrain, or when a transaction is
        // already open on the document, because Revit cannot start another transaction then.
        if (excavadores.Count + cortes.Count == 0 || doc.IsModifiable)
            return ExcavationUtils.ExtraerMallaTriangulos(terreno);

        // La banda se lee retirando los cortes dentro de una transacción que se deshace SIEMPRE.
        using var t = new Transaction(doc, StringTable.GetCachedString1121());
        // Failure handling is configured as in every other transaction here, so warnings raised
        // while removing the cuts do not interrupt the read.
        ConfigureFailureHandling(t, new FailurePreprocessor());
        t.Start();
        foreach (var id in excavadores)
            RemoveSolidCut(terreno, id);
        foreach (var b in cortes)
            InstanceVoidCutUtils.RemoveInstanceVoidCut(doc, terreno, b);
        // Regeneration is needed so the sampled geometry reflects the removed cuts rather than the
        // cached cut shape.
        doc.Regenerate();

        var resultado = ExcavationUtils.ExtraerMallaTriangulos(terreno);

        // The rollback restores every removed cut, so the model is left exactly as it was; only
        // the sampled mesh is kept.
        t.RollBack();
        return resultado;
    }

    public static EarthworkReport BuildEarthworkPlan(
        Document doc,
        Element terreno,
        IList<PlatformCandidate> piezas,
        SoilParameters p,
        bool actualizacionReglas)
    {
        var inicio = DateTime.UtcNow;
        var natural = ResolveNaturalSurface(doc, terreno, out var desdeRespaldo);
        // Pieces flagged as platforms become cut planes, using the granular base thickness. Pieces
        // that request a trench become footprint solids; a piece can be in both sets.
        var plataformas = FootprintBuilder.BuildCutPlanes(piezas.Where(pieza => pieza.EsPlataforma), p.BaseGranular);
        var estructuras = FootprintBuilder.BuildFootprintSolids(piezas.Where(pieza => pieza.PideZanja));
        var result = global::Addin.BrickPlacement.EarthworkCalculator.BuildEarthworks(
            natural, plataformas, estructuras, p, null, actualizacionReglas);
        var reporte = new EarthworkReport
        {
            Resultado = result,
            Parametros = p,
            Plataformas = plataformas.Count,
            Zanjas = result.Zanjas.Count,
            DesdeRespaldo = desdeRespaldo,
        };

        // Trench origins are element ids as longs, so the buried structure volume below counts
        // only pieces that actually received a trench in the result.
        var conZanja = new HashSet<long>(result.Zanjas.Select(z => z.Origen));
        result.VolumenEstructuraEnterrada = FootprintBuilder.ComputeCutVolume(
            piezas.Where(pieza => pieza.PideZanja && conZanja.Contains(ModelExtensions.ElementIdToLong(pieza.Id))),
            result.Nivelado);

        var cota = TopographyFitter.GetElevationMeters(terreno);
        // A warning is raised when the lowest levelled point comes within 0.01 of the terrain
        // elevation or goes below it. For example, with an elevation of 100.00 and a lowest Z of
        // 100.005, the check 100.005 < 100.01 holds and the warning is added.
        if (cota.HasValue && result.PuntosNivelado.Count > 0 && result.PuntosNivelado.Min(v => v.Z) < cota.Value + 0.01)
            reporte.Avisos.Add(string.Format(StringTable.GetCachedString1122(), cota.Value));

        reporte.Duracion = DateTime.UtcNow - inicio;
        return reporte;
    }

    public static EarthworkReport ExecuteEarthworkReport(
        Document doc,
        Element terreno,
        IList<PlatformCandidate> piezas,
        SoilParameters p,
        ExcavationOptions o)
    {
        var inicio = DateTime.UtcNow;
        // The plan is built with rule updating switched off; Timed logs how long it took.
        var reporte = Timed(StringTable.GetCachedString1123(), () => BuildEarthworkPlan(doc, terreno, piezas, p, false));
        var r = reporte.Resultado;

        // The only warning the plan can carry here is the elevation one, and reshaping the terrain
        // is refused while it is present.
        if (reporte.Avisos.Count > 0 && o.ModificarTerreno)
            throw new InvalidOperationException(reporte.Avisos[0]);

        // When no record exists yet, the freshly resolved natural mesh seeds a new one, so that
        // this is the mesh saved at the end.
        var estado = ExcavationStorage.ReadRecord(terreno) ?? new ExcavationRecord { Natural = r.Natural };
        // The first eight characters of a new GUID tag every quantity shape made in this run.
        var corrida = Guid.NewGuid().ToString(StringTable.GetCachedString1124()).Substring(0, 8);

        // Shared parameters are ensured before the transaction group starts, so this step is not
        // part of the group.
        if (o.SolidosDeMetrado && o.App != null)
            EarthworkShapes.EnsureSharedParameters(doc, o.App);

        using var gerenteTransacciones = new TransactionGroup(doc, StringTable.GetCachedString1125());
        gerenteTransacciones.Start();

        // The cleanup always throws on failure, which aborts the run before anything new is built.
        // It removes void families and stored solid cuts, deletes every earthwork shape in the
        // document, unhides the terrain in the active view and deletes the auxiliary 3D view.
        RunStep(doc, StringTable.GetCachedString1126(), () =>
        {
            ExcavationBuilder.DeleteVoidFamilies(doc, terreno);
            foreach (var id in estado.Excavadores)
                RemoveSolidCut(terreno, ElementIdConverter.ToElementId(id));
            estado.Excavadores.Clear();

            var formas = EarthworkShapes.FindShapeIds(doc);
            if (formas.Count > 0)
                doc.Delete(formas);

            var activa = doc.ActiveView;
            if (activa != null && terreno.IsHidden(activa))
                activa.UnhideElements(new List<ElementId> { terreno.Id });

            var auxiliar = new FilteredElementCollector(doc)
                .OfClass(typeof(View3D))
                .Cast<View3D>()
                .FirstOrDefault(v => !v.IsTemplate && v.Name == StringTable.GetCachedString1203());
            // The auxiliary view is deleted only when it is not the active view.
            if (auxiliar != null && (activa == null || auxiliar.Id != activa.Id))
                doc.Delete(auxiliar.Id);
        });

        if (o.ModificarTerreno)
        {
            // Topography surfaces go through FitTopography with its own failure preprocessor and
            // step name. Other terrain elements are fitted as slabs inside a RunStep.
            if (terreno is TopographySurface topografia)
                reporte.Cambios = TopographyFitter.FitTopography(doc, topografia, r.PuntosNivelado, r.Nivelado,
                    new FailurePreprocessor(), StringTable.GetCachedString1127());
            else
                RunStep(doc, StringTable.GetCachedString1127(), () =>
                    reporte.Cambios = TopographyFitter.FitSlab(terreno, r.PuntosNivelado, r.Nivelado));

            // Points the fitter rejected are reported as one warning, giving the count and the X
            // and Y of the first point.
            var rechazados = reporte.Cambios?.Rechazados;
            if (rechazados != null && rechazados.Count > 0)
            {
                var primero = rechazados[0];
                reporte.Avisos.Add(string.Format(StringTable.GetCachedString1128(), rechazados.Count, primero.X, primero.Y));
            }
        }

        // Structures are excavated only when the terrain is reshaped too, because the voids are
        // cut below the levelled surface.
        if (o.ExcavarConEstructura && o.ModificarTerreno)
            ExcavateStructures(doc, terreno, piezas, r, o, reporte);

        if (o.SolidosDeMetrado)
        {
            RunStep(doc, StringTable.GetCachedString1129(), () =>
            {
                // Each call may return null; AgregarForma records only the shapes that were
                // actually created.
                AgregarForma(EarthworkShapes.CreateDirectShape(doc, EarthworkType.Corte, r.CorteMasivo, corrida));
                AgregarForma(EarthworkShapes.CreateDirectShape(doc, EarthworkType.Relleno, r.RellenoMasivo, corrida));
                AgregarForma(EarthworkShapes.CreateDirectShape(doc, EarthworkType.Zanjas, r.ExcavacionZanjas, corrida));
                AgregarForma(EarthworkShapes.CreateDirectShape(doc, EarthworkType.RellenoZanjas, r.RellenoZanjas, corrida));
                AgregarForma(EarthworkShapes.CreateDirectShape(doc, EarthworkType.BaseGranular, r.BaseGranular, corrida));
                // The surplus and shortfall quantities are derived from the result together with
                // the soil parameters, not read as stored volumes.
                AgregarForma(EarthworkShapes.CreateDirectShape(doc, EarthworkType.Eliminacion, r.BulkedSurplus(p), corrida));
                AgregarForma(EarthworkShapes.CreateDirectShape(doc, EarthworkType.Prestamo, r.ShortfallVolume(p), corrida));
            });
        }

        RunStep(doc, StringTable.GetCachedString1130(), () =>
        {
            // The natural mesh is set only when the record lacks one, so repeated runs keep the
            // first natural ground.
            estado.Natural ??= r.Natural;
            estado.Fecha = DateTime.Now;
            ExcavationStorage.WriteRecord(terreno, estado);
        });

        // Assimilate merges every committed step into one undo entry. A step that throws leaves
        // the group unassimilated, and disposing it then discards the earlier steps.
        gerenteTransacciones.Assimilate();

        // The schedules are created after the group has closed, and only when at least one
        // quantity shape exists.
        if (o.SolidosDeMetrado && reporte.Formas.Count > 0)
            reporte.TablasCuantificacion = Timed(StringTable.GetCachedString1131(), () => MetradoTierrasFacade.CrearTabla(doc));

        reporte.Duracion = DateTime.UtcNow - inicio;
        Logger.Info(string.Format(StringTable.GetCachedString1132(), reporte.Duracion.TotalSeconds));

        return reporte;

        // This local helper closes over reporte and ignores null shapes.
        void AgregarForma(DirectShape? forma)
        {
            if (forma != null)
                reporte.Formas.Add(forma.Id);
        }
    }

    /// <summary>Retira los cortes y vuelve a dejar el terreno con la superficie natural guardada.</summary>
    public static bool RefreshNaturalSurface(Document doc, Element terreno)
    {
        // The record is read before any cleanup, because the cleanup needs the stored excavator
        // ids.
        var estado = ExcavationStorage.ReadRecord(terreno);

        using var gerenteTransacciones = new TransactionGroup(doc, StringTable.GetCachedString1133());
        gerenteTransacciones.Start();

        // The cleanup runs even without a record: void families and all earthwork shapes are
        // removed in every case.
        RunStep(doc, StringTable.GetCachedString1126(), () =>
        {
            ExcavationBuilder.DeleteVoidFamilies(doc, terreno);
            if (estado != null)
            {
                foreach (var id in estado.Excavadores)
                    RemoveSolidCut(terreno, ElementIdConverter.ToElementId(id));
            }

            var formas = EarthworkShapes.FindShapeIds(doc);
            if (formas.Count > 0)
                doc.Delete(formas);
        });

        if (estado?.Natural != null)
        {
            var natural = estado.Natural;
            // Every vertex of the stored mesh becomes a target point, so the terrain is fitted
            // back to the natural mesh exactly.
            var puntos = Enumerable.Range(0, natural.CantidadVertices).Select(i => natural.VertexAt(i)).ToList();
            if (terreno is TopographySurface topografia)
                TopographyFitter.FitTopography(doc, topografia, puntos, natural, new FailurePreprocessor(),
                    StringTable.GetCachedString1134());
            else
                RunStep(doc, StringTable.GetCachedString1134(), () => TopographyFitter.FitSlab(terreno, puntos, natural));

            // The record is deleted only after a restore, so the next run samples the terrain
            // again.
            RunStep(doc, StringTable.GetCachedString1130(), () => ExcavationStorage.DeleteRecord(terreno));
        }

        gerenteTransacciones.Assimilate();
        // Returns true only when a stored natural mesh existed and was applied.
        return estado?.Natural != null;
    }

    private static void ExcavateStructures(
        Document doc,
        Element terreno,
        IList<PlatformCandidate> piezas,
        EarthworkResult r,
        ExcavationOptions o,
        EarthworkReport reporte)
    {
        // When the terrain cannot be cut with voids, a warning is added and nothing is excavated.
        if (!ExcavationBuilder.CanCutWithVoid(terreno))
        {
            reporte.Avisos.Add(StringTable.GetCachedString1135());
            return;
        }

        var solidosCrudos = new List<Solid>();
        var nombres = new Dictionary<Solid, string>();
        foreach (var m in piezas)
        {
            // Each solid of a piece is clipped below the levelled surface. Clips that come back
            // null are dropped, and a piece counts as cut when at least one clipped solid remains.
            var nuevos = FootprintBuilder.GetElementSolids(m).Select(s => ExcavationBuilder.CutBelowSurface(s, r.Nivelado)).Where(s => s != null)!
                .Select(s => s!).ToList();
            foreach (var s in nuevos)
                nombres[s] = m.Nombre;
            solidosCrudos.AddRange(nuevos);
            if (nuevos.Count > 0)
                reporte.PiezasCortadas++;
        }

        // This map links a trench solid to its source trench and to the index of the next offset
        // Reducir will try. Solids from the initial build start at index 0.
        var zanjaDe = new Dictionary<Solid, (ExcavationSolid Zanja, int Variante)>();
        if (o.ZanjasAbiertas && r.Zanjas.Count > 0)
        {
            var zanjas = ExcavationBuilder.BuildTrenchSolids(r.Zanjas, r.Nivelado, reporte.Avisos);
            foreach (var z in zanjas)
            {
                nombres[z.Solido] = StringTable.GetCachedString1136() + z.Nombre;
                zanjaDe[z.Solido] = (z, 0);
                solidosCrudos.Add(z.Solido);
            }
            reporte.ZanjasAbiertas = zanjas.Count;
        }

        // These offsets are tried in order, one per retry, when a single trench solid still fails
        // to cut; after both have been used, Reducir returns null.
        var variantes = new[] { 0.006, -0.004 };
        int cortadas = 0;
        // Only the first grouping failure message is kept, and it is used in the warning shown
        // when nothing was cut.
        var error = string.Empty;
        var sobrantes = new List<ElementId>();
        var sinCortar = new List<Solid>();
        var hechas = new List<VoidFamilyData>();

        Timed(StringTable.GetCachedString1137(), () =>
        {
            CortarLote(solidosCrudos, 0);
            return 0;
        });

        // Regrouping all the originals into fewer families is tried only when more than eight
        // families were placed.
        if (hechas.Count > 8)
            Timed(StringTable.GetCachedString1138(), () =>
            {
                UnirCortes();
                return 0;
            });

        if (sobrantes.Count > 0)
            RunStep(doc, StringTable.GetCachedString1139(), () =>
                doc.Delete(sobrantes.Distinct().Where(id => doc.GetElement(id) != null).ToList()), false);

        // Instances are hidden and the soil material is painted only when at least one void cut
        // succeeded; these steps do not throw on failure.
        if (cortadas > 0)
        {
            RunStep(doc, StringTable.GetCachedString1140(), () =>
                ExcavationBuilder.HideFamilyInstancesInViews(doc, terreno), false);
            RunStep(doc, StringTable.GetCachedString1141(), () =>
                MaterialPainter.PaintSoilMaterial(doc, terreno, reporte.Parametros.Suelo), false);
        }

        if (cortadas == 0)
        {
            reporte.Avisos.Add(StringTable.GetCachedString1142() + (error.Length > 0 ? error : StringTable.GetCachedString1143()));
            // With nothing cut, the counters are reset and any void families left over are
            // deleted, so no partial excavation remains.
            reporte.ZanjasAbiertas = reporte.PiezasCortadas = 0;

            RunStep(doc, StringTable.GetCachedString1139(), () =>
                ExcavationBuilder.DeleteVoidFamilies(doc, terreno), false);
        }
        else if (sinCortar.Count > 0)
        {
            // At most five distinct names are listed, and a suffix is appended when there are
            // more.
            var nomsSinCortar = sinCortar.Select(NombreDe).Distinct().ToList();
            reporte.Avisos.Add(
                string.Format(StringTable.GetCachedString1144(), sinCortar.Count) +
                string.Join(StringTable.GetCachedString1145(), nomsSinCortar.Take(5)) +
                (nomsSinCortar.Count > 5 ? StringTable.GetCachedString1146() : StringTable.GetCachedString1038()));
        }

        // ——— funciones locales ———

        string NombreDe(Solid s) => nombres.TryGetValue(s, out var nombre) ? nombre : StringTable.CachedText8006();

        // This merges all the originals of the placed families into new groups. When any solid is
        // rejected, or the swap fails, the new families are discarded and the existing cuts stay
        // in place.
        void UnirCortes()
        {
            var juntas = ExcavationBuilder.BuildFamilyGroups(doc, terreno, hechas.SelectMany(i => i.Originales).ToList(),
                out _);
            if (juntas == null || juntas.Rechazados > 0)
            {
                if (juntas != null)
                    sobrantes.AddRange(juntas.Familias.Select(i => i.Simbolo.Family.Id));
            }
            else if (RunStep(doc, StringTable.GetCachedString1138(), () => SustituirCortes(juntas), false))
            {
                // On success the merged families replace the previous list, and the cut count
                // becomes the number of merged families.
                cortadas = juntas.Familias.Count;
                hechas.Clear();
                hechas.AddRange(juntas.Familias);
            }
            else
                sobrantes.AddRange(juntas.Familias.Select(i => i.Simbolo.Family.Id));
        }

        // This throws on any failure so that RunStep rolls back the whole swap. The old cuts are
        // removed and their families deleted before the merged families are placed.
        void SustituirCortes(FamilyGroupResult juntas)
        {
            foreach (var inst in hechas)
            {
                if (inst.Instancia != null && inst.Instancia.IsValidObject &&
                    InstanceVoidCutUtils.InstanceVoidCutExists(terreno, inst.Instancia))
                    InstanceVoidCutUtils.RemoveInstanceVoidCut(doc, terreno, inst.Instancia);
            }
            doc.Delete(hechas.Select(i => i.Simbolo.Family.Id).ToList());
            foreach (var pieza in juntas.Familias)
            {
                if (ExcavationBuilder.PlaceVoidInstance(doc, terreno, pieza, out var fallo, false) == null)
                    throw new InvalidOperationException(fallo);
            }
            doc.Regenerate();
            // Every merged instance must actually cut the terrain; otherwise the swap is rolled
            // back.
            if (juntas.Familias.Any(i => !ExcavationBuilder.VoidInstanceIsCut(terreno, i)))
                throw new InvalidOperationException(StringTable.CachedText8008());
        }

        // When a lot cannot be grouped into families, all of its solids are recorded as uncut, and
        // the first failure message is kept.
        void CortarLote(List<Solid> lote, int nivel)
        {
            var grupos = ExcavationBuilder.BuildFamilyGroups(doc, terreno, lote, out var fallo);
            if (grupos == null)
            {
                if (error.Length == 0)
                    error = fallo;
                sinCortar.AddRange(lote);

                return;
            }

            CortarFamilias(grupos.Familias, nivel);
        }

        // A lot is placed in one transaction. When that fails, it is halved recursively to isolate
        // the failing family. For example, six families split into 3 and 3, and a failing 3 splits
        // into 1 and 2, until single families remain.
        void CortarFamilias(List<VoidFamilyData> familiasLote, int nivel)
        {
            var vanas = new List<VoidFamilyData>();
            var recibidos = RunStep(doc, StringTable.CachedText8007() + familiasLote.Count + StringTable.DecodedString399(),
                () => ColocarLote(familiasLote, vanas), false);
            if (recibidos)
            {
                // Families that were placed but did not cut count as not cut. Their families are
                // queued for deletion, while the rest are recorded as placed.
                cortadas += familiasLote.Count - vanas.Count;
                hechas.AddRange(familiasLote.Except(vanas));
                sobrantes.AddRange(vanas.Select(i => i.Simbolo.Family.Id));
            }
            else if (familiasLote.Count > 1)
            {
                // Partir por la mitad acota el culpable.
                var mitad = familiasLote.Count / 2;
                CortarFamilias(familiasLote.Take(mitad).ToList(), nivel);
                CortarFamilias(familiasLote.Skip(mitad).ToList(), nivel);
            }
            else
            {
                var ins = familiasLote[0];
                // A single family that failed is always queued for deletion, whether or not its
                // solids are retried.
                sobrantes.Add(ins.Simbolo.Family.Id);

                // When the family does not intersect the terrain's solids, its originals are
                // dropped without a warning.
                if (!ExcavationBuilder.IntersectsVoidSolids(terreno, ins))
                    return;

                // Multi-solid families are split into halves of their originals and regrouped. The
                // level limit of 10 bounds this recursion.
                if (ins.Originales.Count > 1 && nivel < 10)
                {
                    var mitad = ins.Originales.Count / 2;
                    CortarLote(ins.Originales.Take(mitad).ToList(), nivel + 1);
                    CortarLote(ins.Originales.Skip(mitad).ToList(), nivel + 1);
                }
                else
                    foreach (var original in ins.Originales)
                    {
                        // Single solids, or solids past the depth limit, get a reshaped trench
                        // retry. Non-trench solids and exhausted variants are reported as uncut.
                        var mitigado = Reducir(original);
                        if (mitigado != null)
                            CortarLote(new List<Solid> { mitigado }, nivel + 1);
                        else
                            sinCortar.Add(original);
                    }
            }
        }

        // This places every family and regenerates once before checking them, so the cut test sees
        // the final geometry.
        void ColocarLote(List<VoidFamilyData> familiasLote, List<VoidFamilyData> vanas)
        {
            vanas.Clear();
            foreach (var fam in familiasLote)
            {
                if (ExcavationBuilder.PlaceVoidInstance(doc, terreno, fam, out var motivo, false) == null)
                    throw new InvalidOperationException(motivo);
            }
            doc.Regenerate();
            foreach (var fam in familiasLote)
            {
                if (!ExcavationBuilder.VoidInstanceIsCut(terreno, fam))
                {
                    // An instance that intersects the terrain but produced no cut throws, which
                    // rolls back the whole lot so it can be bisected.
                    if (ExcavationBuilder.IntersectsVoidSolids(terreno, fam))
                        throw new InvalidOperationException(StringTable.GetString1229());
                    vanas.Add(fam);
                }
            }

            // Instances that neither cut nor intersect are deleted inside the same transaction,
            // and the lot still commits.
            if (vanas.Count > 0)
                doc.Delete(vanas.Where(i => i.Instancia != null)
                    .Select(i => i.Instancia.Id).ToList());
        }

        Solid? Reducir(Solid s)
        {
            // Only trench solids with an offset left are rebuilt. Structure solids are absent from
            // the map and return null.
            if (!zanjaDe.TryGetValue(s, out var sembrado) || sembrado.Variante >= variantes.Length)
                return null;
            var recortado = ExcavationBuilder.BuildTrenchSolid(sembrado.Zanja.Zanja, sembrado.Zanja.Contorno, r.Nivelado,
                variantes[sembrado.Variante], null);
            if (recortado == null)
                return null;
            // The rebuilt solid inherits the trench and the next offset index, plus the name, so a
            // further failure moves on to the next offset.
            zanjaDe[recortado] = (sembrado.Zanja, sembrado.Variante + 1);
            nombres[recortado] = nombres[s];
            return recortado;
        }
    }

    /// <summary>
    /// Returns the void instances cutting the terrain; any Revit API exception gives an empty list.
    /// </summary>
    private static List<FamilyInstance> GetCuttingVoids(Element terreno)
    {
        try
        {
            return InstanceVoidCutUtils.GetCuttingVoidInstances(terreno)
                .Select(id => terreno.Document.GetElement(id))
                .OfType<FamilyInstance>()
                .ToList();
        }
        catch (Autodesk.Revit.Exceptions.ApplicationException)
        {
            return new List<FamilyInstance>();
        }
    }

    /// <summary>
    /// The elapsed time is logged in finally, so it is recorded even when the action throws.
    /// </summary>
    private static T Timed<T>(string etapa, Func<T> accion)
    {
        var reloj = Stopwatch.StartNew();
        try
        {
            return accion();
        }
        finally
        {
            Logger.Info(string.Format(StringTable.GetCachedString1147(), etapa, reloj.Elapsed.TotalSeconds));
        }
    }

    /// <summary>
    /// RunStep throws by default; callers pass false where one failed step must not abort the run.
    /// </summary>
    private static bool RunStep(Document doc, string nombre, Action accion, bool lanzar = true)
        => Timed(nombre, () => RunTransaction(doc, nombre, accion, lanzar));

    private static bool RunTransaction(Document doc, string nombre, Action accion, bool lanzar)
    {
        // A fresh preprocessor per transaction keeps its collected errors tied to this step only.
        var preprocesador = new FailurePreprocessor();
        using var t = new Transaction(doc, nombre);
        ConfigureFailureHandling(t, preprocesador);
        t.Start();
        try
        {
            accion();
        }
        catch (Exception ex)
        {
            // On an exception the transaction is rolled back, and the result is either a rethrow
            // or false, depending on lanzar.
            t.RollBack();
            Logger.Warning(StringTable.GetCachedString1148() + nombre + StringTable.GetCachedString1149() + ex.Message);
            if (lanzar)
                throw;
            return false;
        }

        // A commit that does not end as Committed is reported using the preprocessor's errors, or
        // using the status name when no errors were collected.
        var estado = t.Commit();
        if (estado == TransactionStatus.Committed)
            return true;

        var detalle = preprocesador.Errores.Count > 0
            ? string.Join(StringTable.GetString442(), preprocesador.Errores)
            : estado.ToString();
        Logger.Warning(StringTable.GetCachedString1148() + nombre + StringTable.GetCachedString1150() + detalle);
        if (lanzar)
            throw new InvalidOperationException(nombre + StringTable.DecodedString180() + detalle);
        return false;
    }

    private static void ConfigureFailureHandling(Transaction t, FailurePreprocessor preprocesador)
    {
        // The same handling options apply to every transaction here, including the rolled-back
        // read in ResolveNaturalSurface.
        var opciones = t.GetFailureHandlingOptions();
        opciones.SetFailuresPreprocessor(preprocesador);
        opciones.SetClearAfterRollback(true);
        opciones.SetForcedModalHandling(false);
        t.SetFailureHandlingOptions(opciones);
    }

    private static List<ElementId> GetExcavatorIds(Element terreno)
    {
        var ids = new List<ElementId>();
        try
        {
            // API exceptions are ignored so that the stored ids below are still collected.
            ids.AddRange(SolidSolidCutUtils.GetCuttingSolids(terreno));
        }
        catch (Autodesk.Revit.Exceptions.ApplicationException)
        {
        }

        var estado = ExcavationStorage.ReadRecord(terreno);
        if (estado != null)
        {
            foreach (var id in estado.Excavadores)
            {
                // Stored ids are merged in by their long value, so a cutter known both to the API
                // and to the record is listed once.
                if (!ids.Any(e => ModelExtensions.ElementIdToLong(e) == id))
                    ids.Add(ElementIdConverter.ToElementId(id));
            }
        }
        return ids;
    }

    private static void RemoveSolidCut(Element terreno, ElementId id)
    {
        var doc = terreno.Document;
        var cortador = doc.GetElement(id);
        // Cutters that are no longer in the document are skipped, and API exceptions while
        // uncutting are ignored, so cleanup continues for the rest.
        if (cortador == null)
            return;
        try
        {
            SolidSolidCutUtils.RemoveCutBetweenSolids(doc, terreno, cortador);
        }
        catch (Autodesk.Revit.Exceptions.ApplicationException)
        {
        }
    }
}

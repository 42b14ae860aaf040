/*
 * The Smart Column panel's way into the model, each request run by the orchestrator in the API
 * context and answered through its callback. Aplicar edits footings (type or sizes, anchored so
 * the chosen side stays; rotation to the asked angle), creates or updates columns (on the asked
 * type, or a copy of it named and sized as asked; base on the asked level, or the highest level at
 * or below the base elevation; top on the asked level) and deletes, all in one transaction, each
 * order with its own outcome. A column of a free profile needs a family of that profile, which is
 * not made here: such an order fails with its reason. LeerSeccion gives the plan of a type from
 * its sizes; LeerMuros the walls around the footings between two heights; SeguirModelo reports the
 * model's later changes to footings and columns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using RalnoVan.Localization;

namespace RalnoVan.Helpers.ColumnPlacer
{
    public sealed class SmartColumnBridge : ISmartColumnRevitBridge, IDisposable
    {
        private readonly SmartColumnOrchestrator _orq;
        private readonly UIApplication _app;
        private EventHandler<DocumentChangedEventArgs>? _seguimiento;

        public SmartColumnBridge(SmartColumnOrchestrator orquestador, UIApplication app)
        {
            _orq = orquestador;
            _app = app;
        }

        /// <summary>
        /// Selection runs as a queued job, so it reaches the UI document only in the API context;
        /// ids are turned into element ids in the order given.
        /// </summary>
        public void Seleccionar(IReadOnlyList<long> elementIds)
            => _orq.Encolar("seleccionar", app =>
                app.ActiveUIDocument?.Selection.SetElementIds(elementIds.Select(i => new ElementId(i)).ToList()));

        /// <summary>
        /// Every order is attempted inside one transaction: each footing or column edit catches its
        /// own failure into its outcome, so a failed order leaves the others to proceed and the
        /// transaction still commits.
        /// </summary>
        public void Aplicar(IReadOnlyList<FootingEditOrder> zapatas, IReadOnlyList<ColumnPlacementOrder> columnas,
            IReadOnlyList<long> borrar, Action<ResultadoAplicar> alTerminar)
            => _orq.Encolar("aplicar", app =>
            {
                Document doc = app.ActiveUIDocument.Document;
                var r = new ResultadoAplicar();
                using (var t = new Transaction(doc, Lang.Get("SmartCol_Tx")))
                {
                    t.Start();
                    // Footings are edited before columns are placed, so columns are placed after
                    // any footing move or rotation in the same request.
                    foreach (var z in zapatas) r.Zapatas.Add(EditarZapata(doc, z));
                    foreach (var c in columnas) r.Columnas.Add(Colocar(doc, c));
                    // An id that no longer resolves to an element is skipped and left out of
                    // Borradas, so Borradas lists only what this transaction deleted.
                    foreach (long id in borrar)
                        if (doc.GetElement(new ElementId(id)) != null)
                        {
                            doc.Delete(new ElementId(id));
                            r.Borradas.Add(id);
                        }
                    t.Commit();
                }
                // The callback runs after the commit, still inside the queued job; if it throws,
                // the orchestrator reports that through its failure event.
                alTerminar(r);
            });

        /// <summary>
        /// The section comes only from the given sizes, through Seccion, which reads no element.
        /// </summary>
        public void LeerSeccion(long symbolIdValue, IReadOnlyList<ColumnSizeParameter> sizes, Action<IReadOnlyList<Pt2>?> onCompleted)
            => _orq.Encolar("seccion", app => onCompleted(Seccion(sizes)));

        public void LeerMuros(IReadOnlyList<FootingData> zapatas, double zMinFt, double zMaxFt, Action<IReadOnlyList<MuroPlanta>> alTerminar)
            => _orq.Encolar("muros", app => alTerminar(Muros(app.ActiveUIDocument.Document, zapatas, zMinFt, zMaxFt)));

        /// <summary>
        /// Calling this again first removes the earlier handler, so only one DocumentChanged
        /// subscription exists at a time; Dispose removes it as well.
        /// </summary>
        public void SeguirModelo(Func<IReadOnlyList<FootingData>> zapatas, Action<CambiosDelModelo> alCambiar)
        {
            if (_seguimiento != null) _app.Application.DocumentChanged -= _seguimiento;
            _seguimiento = (s, e) =>
            {
                // The footing list is fetched on each event, so changes are judged against the
                // panel's current footings rather than those at subscription time.
                var cambios = Cambios(e, zapatas());
                // Events touching nothing tracked raise no callback.
                if (!cambios.Vacio) alCambiar(cambios);
            };
            _app.Application.DocumentChanged += _seguimiento;
        }

        public void Dispose()
        {
            if (_seguimiento != null) _app.Application.DocumentChanged -= _seguimiento;
            _seguimiento = null;
        }

        /// <summary>Planta de la sección según sus tamaños: círculo o rectángulo centrados; null si no se reconoce.</summary>
        internal static IReadOnlyList<Pt2>? Seccion(IReadOnlyList<ColumnSizeParameter> sizes)
        {
            // A recognised circular parameter wins over rectangular sizes; a diameter is halved
            // into the radius.
            if (SeccionesColumna.ParametroCircular(sizes) is { } circ && sizes.FirstOrDefault(p => p.Name == circ.nombre) is { } pr)
            {
                double r = circ.esDiametro ? pr.ValueFt / 2 : pr.ValueFt;
                // 36 points at steps of π/18 (10°), centred on the origin: with a diameter of 2 ft
                // the radius is 1 and the points run from (1, 0) round to (cos 350°, sin 350°).
                return Enumerable.Range(0, 36).Select(i => new Pt2(r * Math.Cos(i * Math.PI / 18), r * Math.Sin(i * Math.PI / 18))).ToList();
            }
            var (largo, corto) = SeccionesColumna.ParametrosRectangulares(sizes);
            double? b = sizes.FirstOrDefault(p => p.Name == largo)?.ValueFt, h = sizes.FirstOrDefault(p => p.Name == corto)?.ValueFt;
            // The pattern `is not > 0` is true for a missing value as well as for zero or
            // negatives, so a section lacking either size yields null.
            if (b is not > 0 || h is not > 0) return null;
            // Corners run counter-clockwise with the long size on X: b = 2, h = 1 gives (-1,
            // -0.5), (1, -0.5), (1, 0.5), (-1, 0.5).
            return new[] { new Pt2(-b.Value / 2, -h.Value / 2), new Pt2(b.Value / 2, -h.Value / 2), new Pt2(b.Value / 2, h.Value / 2), new Pt2(-b.Value / 2, h.Value / 2) };
        }

        /// <summary>Tipo pedido: el base, uno de su familia con ese nombre, o una copia nueva con los tamaños.</summary>
        private static FamilySymbol? Tipo(Document doc, long baseId, string? nombre, IReadOnlyList<ColumnSizeParameter> sizes, out string? error)
        {
            error = null;
            if (doc.GetElement(new ElementId(baseId)) is not FamilySymbol baseSym) { error = Lang.Get("SmartCol_NoBaseType"); return null; }
            FamilySymbol tipo = baseSym;
            // A blank name or the base's own name keeps the base type and leaves its size
            // parameters untouched.
            if (!string.IsNullOrWhiteSpace(nombre) && nombre != baseSym.Name)
            {
                // An existing type of the same family with that name is reused before a duplicate
                // is made, so repeated requests with one name share a single type.
                tipo = new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>()
                           .FirstOrDefault(s => s.FamilyName == baseSym.FamilyName && s.Name == nombre)
                       ?? baseSym.Duplicate(nombre!) as FamilySymbol ?? baseSym;
                // Sólo un tipo propio recibe los tamaños: el base lo comparten otras instancias.
                if (tipo != baseSym)
                    foreach (var p in sizes.Where(p => !p.IsReadOnly))
                        tipo.LookupParameter(p.Name)?.Set(p.ValueFt);
            }
            // A family symbol must be active before an instance can be placed on it or switched to
            // it.
            if (!tipo.IsActive) tipo.Activate();
            return tipo;
        }

        private static FootingEditOutcome EditarZapata(Document doc, FootingEditOrder o)
        {
            var res = new FootingEditOutcome { FootingIdValue = o.FootingIdValue };
            try
            {
                if (doc.GetElement(new ElementId(o.FootingIdValue)) is not FamilyInstance fi) throw new InvalidOperationException(Lang.Get("SmartCol_FootingMissing"));
                // The footing is read before and after any type change so the shift that keeps the
                // anchored side can be measured from the two outlines.
                FootingData? antes = FootingAnalyzer.FromPick(doc, fi);
                if (o.CambiaTipo)
                {
                    FamilySymbol? tipo = Tipo(doc, o.BaseSymbolIdValue, o.TypeName, o.Sizes, out string? error);
                    if (tipo == null) throw new InvalidOperationException(error);
                    // The type is changed only when it differs.
                    if (fi.GetTypeId() != tipo.Id) fi.ChangeTypeId(tipo.Id);
                }
                FootingData? despues = FootingAnalyzer.FromPick(doc, fi);
                if (antes != null && despues != null)
                {
                    // The offset is taken per axis from the anchor and both outlines' extents; a
                    // move is made only when either shift exceeds 1e-9 ft.
                    double dx = FootingAlignment.Offset(o.Anchor.X, antes.Outline.MinX, antes.Outline.MaxX, despues.Outline.MinX, despues.Outline.MaxX);
                    double dy = FootingAlignment.Offset(o.Anchor.Y, antes.Outline.MinY, antes.Outline.MaxY, despues.Outline.MinY, despues.Outline.MaxY);
                    if (Math.Abs(dx) > 1e-9 || Math.Abs(dy) > 1e-9) ElementTransformUtils.MoveElement(doc, fi.Id, new XYZ(dx, dy, 0));
                }
                // Rotation comes after the anchoring move, so the anchor is measured on the
                // unrotated outline.
                Girar(doc, fi, o.RotacionRad);
                // The footing is read again after all edits so the outcome reports its final
                // outline.
                res.Updated = FootingAnalyzer.FromPick(doc, fi);
                res.Success = true;
            }
            catch (Exception ex)
            {
                // Success is set only after every step succeeds, so a throw at any point leaves
                // the exception message as the outcome's error.
                res.Error = ex.Message;
            }
            return res;
        }

        private static ColumnPlacementOutcome Colocar(Document doc, ColumnPlacementOrder o)
        {
            var res = new ColumnPlacementOutcome { ColumnaId = o.ColumnaId, FootingIdValue = o.FootingIdValue };
            try
            {
                // A free-profile order without a base type cannot be placed, since no family of
                // that profile is made here.
                if (o.Forma == FormaColumna.Irregular && o.BaseSymbolIdValue == 0) throw new InvalidOperationException(Lang.Get("SmartCol_ProfileUnsupported"));
                FamilySymbol? tipo = Tipo(doc, o.BaseSymbolIdValue, o.TypeName, o.Sizes, out string? error);
                if (tipo == null) throw new InvalidOperationException(error);
                var niveles = LevelCollector.Sorted(doc);
                // The base level is the given one; otherwise the highest level at or below the
                // base elevation (with 1e-6 ft tolerance), or the lowest level when all lie above.
                // With levels at 0 and 10 ft, a base at 4 ft picks 0 and a base at -2 ft also
                // picks 0.
                Level? nivel = o.BaseLevelIdValue != 0
                    ? doc.GetElement(new ElementId(o.BaseLevelIdValue)) as Level
                    : niveles.LastOrDefault(l => l.ProjectElevation <= o.BaseElevationFt + 1e-6) ?? niveles.FirstOrDefault();
                if (nivel == null) throw new InvalidOperationException(Lang.Get("SmartCol_NoLevel"));

                FamilyInstance fi;
                // The insertion height is the level's elevation; the true base height is set
                // afterwards through the base offset.
                var punto = new XYZ(o.Centro.X, o.Centro.Y, nivel.Elevation);
                // An update whose element no longer exists falls through to creating a new column.
                if (o.EsActualizacion && doc.GetElement(new ElementId(o.ElementIdValue)) is FamilyInstance existente)
                {
                    fi = existente;
                    if (fi.GetTypeId() != tipo.Id) fi.ChangeTypeId(tipo.Id);
                    // Only the plan position moves; height is handled by the base level and offset
                    // parameters.
                    if (fi.Location is LocationPoint lp)
                        ElementTransformUtils.MoveElement(doc, fi.Id, new XYZ(punto.X - lp.Point.X, punto.Y - lp.Point.Y, 0));
                }
                else
                {
                    fi = doc.Create.NewFamilyInstance(punto, tipo, nivel, StructuralType.Column);
                }
                Girar(doc, fi, o.RotacionRad);
                fi.get_Parameter(BuiltInParameter.FAMILY_BASE_LEVEL_PARAM)?.Set(nivel.Id);
                // The offset is relative to the level's project elevation: a base at 4 ft on level
                // 0 gives 4, on level 10 it would give -6.
                fi.get_Parameter(BuiltInParameter.FAMILY_BASE_LEVEL_OFFSET_PARAM)?.Set(o.BaseElevationFt - nivel.ProjectElevation);
                // Without a top level the column keeps whatever top it has.
                if (o.TopLevelIdValue != 0)
                {
                    fi.get_Parameter(BuiltInParameter.FAMILY_TOP_LEVEL_PARAM)?.Set(new ElementId(o.TopLevelIdValue));
                    // The top offset is cleared so the column ends exactly at the asked level.
                    fi.get_Parameter(BuiltInParameter.FAMILY_TOP_LEVEL_OFFSET_PARAM)?.Set(0.0);
                }
                res.Success = true;
                res.ElementIdValue = fi.Id.Value;
                res.TypeName = tipo.Name;
                res.SymbolIdValue = tipo.Id.Value;
                res.FamilyName = tipo.FamilyName;
                res.Simbolo = ColumnFamilyDiscovery.Info(tipo);
            }
            catch (Exception ex)
            {
                res.Error = ex.Message;
            }
            return res;
        }

        /// <summary>Gira la instancia alrededor de su punto hasta que su eje de ancho forme el ángulo pedido.</summary>
        private static void Girar(Document doc, FamilyInstance fi, double anguloRad)
        {
            if (fi.Location is not LocationPoint lp) return;
            // The current angle is the hand direction's plan angle: a hand of (0, 1) reads π/2, so
            // asking for 0 rotates by -π/2.
            double actual = Math.Atan2(fi.HandOrientation.Y, fi.HandOrientation.X);
            double delta = anguloRad - actual;
            if (Math.Abs(delta) < 1e-9) return;
            // The axis is vertical through the insertion point, so the column turns in place.
            ElementTransformUtils.RotateElement(doc, fi.Id, Line.CreateBound(lp.Point, lp.Point + XYZ.BasisZ), delta);
        }

        /// <summary>Muros rectos cuya caja toca la franja de alturas y el entorno de las zapatas.</summary>
        internal static List<MuroPlanta> Muros(Document doc, IReadOnlyList<FootingData> zapatas, double zMinFt, double zMaxFt)
        {
            var res = new List<MuroPlanta>();
            // No footings means no search area, so an empty list is returned.
            if (zapatas.Count == 0) return res;
            // The search box is the footings' combined plan extents grown by 10 ft on every side.
            const double Margen = 10.0;
            double x0 = zapatas.Min(z => z.Outline.MinX) - Margen, x1 = zapatas.Max(z => z.Outline.MaxX) + Margen;
            double y0 = zapatas.Min(z => z.Outline.MinY) - Margen, y1 = zapatas.Max(z => z.Outline.MaxY) + Margen;
            foreach (Wall w in new FilteredElementCollector(doc).OfClass(typeof(Wall)).Cast<Wall>())
            {
                // Only walls with a straight location line are kept.
                if (w.Location is not LocationCurve lc || lc.Curve is not Line linea) continue;
                BoundingBoxXYZ? bb = w.get_BoundingBox(null!);
                // A wall without a box is not filtered by height; otherwise one lying wholly below
                // zMinFt or above zMaxFt is skipped.
                if (bb != null && (bb.Max.Z < zMinFt || bb.Min.Z > zMaxFt)) continue;
                XYZ a = linea.GetEndPoint(0), b = linea.GetEndPoint(1);
                // The test compares the location line's endpoint extents with the search box, not
                // the wall's full thickness.
                if (Math.Max(a.X, b.X) < x0 || Math.Min(a.X, b.X) > x1 || Math.Max(a.Y, b.Y) < y0 || Math.Min(a.Y, b.Y) > y1) continue;
                Pt2 pa = new Pt2(a.X, a.Y), pb = new Pt2(b.X, b.Y);
                // A perpendicular of half the wall width offsets the location line both ways: a
                // wall 1 ft wide gives a 0.5 ft offset each side.
                Pt2 n = (pb - pa).Normalized().PerpCcw() * (w.Width / 2);
                // Any usage other than non-bearing counts as structural.
                var muro = new MuroPlanta { Estructural = w.StructuralUsage != StructuralWallUsage.NonBearing, Nombre = w.Name };
                muro.Contornos.Add(new List<Pt2> { pa - n, pb - n, pb + n, pa + n });
                res.Add(muro);
            }
            return res;
        }

        /// <summary>Cambios de un evento del documento que tocan las zapatas o las columnas.</summary>
        internal static CambiosDelModelo Cambios(DocumentChangedEventArgs e, IReadOnlyList<FootingData> zapatas)
        {
            var c = new CambiosDelModelo();
            Document doc = e.GetDocument();
            // Every deleted id is reported, whatever its category, since a deleted element can no
            // longer be inspected.
            foreach (ElementId id in e.GetDeletedElementIds()) c.Borrados.Add(id.Value);
            var ids = new HashSet<long>(zapatas.Select(z => z.IdValue));
            var actuales = zapatas.ToList();
            // Only modified elements already tracked as footings are re-read; one that no longer
            // reads as a footing is not reported.
            foreach (ElementId id in e.GetModifiedElementIds().Where(i => ids.Contains(i.Value)))
                if (doc.GetElement(id) is Element el && FootingAnalyzer.FromPick(doc, el) is FootingData z)
                {
                    c.Zapatas.Add(z);
                    // The re-read footing replaces its old entry so columns below are matched
                    // against the new outline.
                    actuales.RemoveAll(a => a.IdValue == z.IdValue);
                    actuales.Add(z);
                }
            // Added and modified elements are scanned for structural columns; one off every
            // footing goes to ColumnasFuera, one on a footing is read as a placed column.
            foreach (ElementId id in e.GetAddedElementIds().Concat(e.GetModifiedElementIds()))
            {
                if (doc.GetElement(id) is not FamilyInstance fi || fi.Category?.Id.Value != (long)BuiltInCategory.OST_StructuralColumns) continue;
                FootingData? z = ColumnPlacementAnalyzer.ZapataDe(fi, actuales);
                if (z == null) c.ColumnasFuera.Add(id.Value);
                else if (ColumnPlacementAnalyzer.Leer(doc, fi, z.IdValue) is ColumnaLeida leida) c.Columnas.Add(leida);
            }
            return c;
        }
    }
}

/*
 * ReadConduits turns element ids into PipeRunInfo records through ReadConduit, skipping ids for
 * which it returns null. A null document or id list gives an empty list. Reiniciar zeroes a
 * CutReport's counters and clears its new ids. AMetros and APies convert lengths between the
 * model's internal units and meters. ApplyCuts carries out a cut plan in the model.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Plumbing;
using SelreTix.Localization;
using System;
using System.Collections.Generic;
using System.Linq;

namespace App.Layout {

    /// <summary>Lee los tubos de un modelo.</summary>
    public static partial class ConduitReader {

        private const string MODULO = "SelreTix";
        private const double PEGADO_PIES = 0.01;

        /// <summary>
        /// Un tubo o una bandeja del modelo: nombre, tipo, largo en metros y si es recto; null si
        /// el elemento no es un tramo con curva.
        /// </summary>
        private static PipeRunInfo ReadConduit(Document doc, ElementId id) {
            MEPCurve tramo = doc.GetElement(id) as MEPCurve;
            Curve curva = (tramo?.Location as LocationCurve)?.Curve;
            if (tramo == null || curva == null) return null;
            BuiltInCategory categoria = tramo.Category == null ? BuiltInCategory.INVALID : (BuiltInCategory)tramo.Category.Id.IntegerValue;
            return new PipeRunInfo {
                Id = id.Value,
                Nombre = tramo.Name,
                Tipo = doc.GetElement(tramo.GetTypeId())?.Name ?? tramo.Name,
                Familia = categoria == BuiltInCategory.OST_CableTray ? PipeFamily.Bandeja
                        : categoria == BuiltInCategory.OST_Conduit || categoria == BuiltInCategory.OST_PipeCurves ? PipeFamily.Tuberia
                        : PipeFamily.Otra,
                LargoM = AMetros(curva.Length),
                EsRecto = curva is Line
            };
        }

        public static List<PipeRunInfo> ReadConduits(Document doc, IEnumerable<ElementId> ids) {
            List<PipeRunInfo> resultado = new List<PipeRunInfo>();
            if (doc == null || ids == null) return resultado;

            foreach (ElementId id in ids) {
                PipeRunInfo tubo = ReadConduit(doc, id);
                if (tubo != null) resultado.Add(tubo);
            }
            return resultado;
        }

        /// <summary>
        /// Corta cada tubo del plan en sus puntos, en una sola transacción: el tubo queda como la
        /// primera pieza y las demás se crean del mismo tipo y nivel, unidas con un acople donde
        /// Revit lo pone. Si un tubo falla no se corta ninguno.
        /// </summary>
        public static CutReport ApplyCuts(Document doc, CutSummary resumen) {
            CutReport informe = new CutReport { Error = string.Empty };
            using (Transaction t = new Transaction(doc, Lang.Get("Rec_Transaccion"))) {
                t.Start();
                foreach (CutPlan plan in resumen.Cortables) {
                    try {
                        Cortar(doc, plan, informe);
                    } catch (Exception) {
                        t.RollBack();
                        informe.Error = string.Format(Lang.Get("Rec_FalloTubo"), plan.Tubo.Nombre);
                        Reiniciar(informe);
                        return informe;
                    }
                }
                if (t.Commit() != TransactionStatus.Committed) {
                    informe.Error = Lang.Get("Rec_NoGuardado");
                    Reiniciar(informe);
                }
            }
            return informe;
        }

        private static void Cortar(Document doc, CutPlan plan, CutReport informe) {
            MEPCurve tramo = (MEPCurve)doc.GetElement(new ElementId(plan.Tubo.Id));
            LocationCurve ubicacion = (LocationCurve)tramo.Location;
            Line linea = (Line)ubicacion.Curve;
            List<XYZ> puntos = new List<XYZ> { linea.GetEndPoint(0) };
            foreach (double corte in plan.Cortes) puntos.Add(linea.GetEndPoint(0) + linea.Direction * APies(corte));
            puntos.Add(linea.GetEndPoint(1));

            ubicacion.Curve = Line.CreateBound(puntos[0], puntos[1]);
            MEPCurve anterior = tramo;
            for (int i = 1; i < puntos.Count - 1; i++) {
                MEPCurve pieza = Pieza(doc, tramo, puntos[i], puntos[i + 1]);
                informe.Nuevos.Add(pieza.Id);
                if (Acoplar(doc, anterior, pieza, puntos[i])) informe.Acoples++;
                anterior = pieza;
            }
            informe.Cortes += plan.Cortes.Count;
            informe.Tubos++;
        }

        /// <summary>Un tramo nuevo entre los dos puntos, del tipo, nivel y sistema del original.</summary>
        private static MEPCurve Pieza(Document doc, MEPCurve tramo, XYZ a, XYZ b) {
            MEPCurve pieza;
            if (tramo is Pipe) {
                ElementId sistema = tramo.get_Parameter(BuiltInParameter.RBS_PIPING_SYSTEM_TYPE_PARAM)?.AsElementId() ?? ElementId.InvalidElementId;
                pieza = Pipe.Create(doc, sistema, tramo.GetTypeId(), tramo.LevelId, a, b);
            } else if (tramo is CableTray) {
                pieza = CableTray.Create(doc, tramo.GetTypeId(), a, b, tramo.LevelId);
            } else {
                pieza = Conduit.Create(doc, tramo.GetTypeId(), a, b, tramo.LevelId);
            }
            if (tramo is CableTray) {
                pieza.Width = tramo.Width;
                pieza.Height = tramo.Height;
            } else {
                pieza.Diameter = tramo.Diameter;
            }
            return pieza;
        }

        /// <summary>Un acople entre los conectores de las dos piezas que están en el punto; false si Revit no lo pone.</summary>
        private static bool Acoplar(Document doc, MEPCurve a, MEPCurve b, XYZ punto) {
            Connector ca = a.ConnectorManager.Connectors.Cast<Connector>().FirstOrDefault(c => c.Origin.DistanceTo(punto) < PEGADO_PIES);
            Connector cb = b.ConnectorManager.Connectors.Cast<Connector>().FirstOrDefault(c => c.Origin.DistanceTo(punto) < PEGADO_PIES);
            if (ca == null || cb == null) return false;
            try {
                return doc.Create.NewUnionFitting(ca, cb) != null;
            } catch (Exception) {
                return false;
            }
        }

        /// <summary>
        /// Only the counts and new ids are reset; Error keeps whatever text it already holds.
        /// </summary>
        private static void Reiniciar(CutReport informe) {
            informe.Cortes = 0;
            informe.Tubos = 0;
            informe.Acoples = 0;
            informe.Nuevos.Clear();
        }

        /// <summary>
        /// Revit stores lengths internally in feet, so a 3 m stock length becomes about 9.84 in
        /// internal units.
        /// </summary>
        private static double AMetros(double pies) => UnitUtils.ConvertFromInternalUnits(pies, UnitTypeId.Meters);

        private static double APies(double metros) => UnitUtils.ConvertToInternalUnits(metros, UnitTypeId.Meters);
    }

    /// <summary>Punto de un elemento del modelo.</summary>
    internal sealed class ElementPoint {

        internal long Id { get; set; }
        internal XYZ Punto { get; set; } = XYZ.Zero;
    }
}

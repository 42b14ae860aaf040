/*
 * ReadConduits turns element ids into PipeRunInfo records through ReadConduit, skipping ids for
 * which it returns null. A null document or id list gives an empty list. Reiniciar zeroes a
 * CutReport's counters and clears its new ids. AMetros and APies convert lengths between the
 * model's internal units and meters.
 */
using Autodesk.Revit.DB;
using System.Collections.Generic;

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

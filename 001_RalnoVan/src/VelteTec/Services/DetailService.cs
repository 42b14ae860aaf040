/*
 * Creates a detail callout on a supported parent view from two clicked points. It checks the view
 * and picks a view type, then measures the region in the view's own axes to choose a scale. Inside
 * one transaction it creates the callout, names it, sets its scale and sets it to Fine detail.
 * Every outcome is reported through the returned DetalleInfo instead of by throwing.
 */
using System;
using System.Linq;
using Autodesk.Revit.DB;
using RalnoVan.VelteTec.Logging;
using RalnoVan.VelteTec.Interfaces;
using RalnoVan.VelteTec.Logica;

namespace RalnoVan.VelteTec.Services
{
    public class DetailService : IDetailService
    {
        readonly ILogger _logger = Logger.Instance;
        const double MetrosPorPie = 0.3048;

        /// <summary>
        /// Accepts non-template floor, ceiling and structural plans, elevations, sections and
        /// detail views; area plans and all other types are refused.
        /// </summary>
        public bool VistaAdmite(View view)
        {
            if (view == null || view.IsTemplate) return false;
            ViewType t = view.ViewType;
            if (t == ViewType.FloorPlan       || t == ViewType.CeilingPlan ||
                t == ViewType.Elevation       || t == ViewType.EngineeringPlan ||
                t == ViewType.Section         || t == ViewType.Detail)
                return true;
            return false;
        }

        public DetalleInfo Crear(Document doc, View parentView, XYZ point1, XYZ point2)
        {
            var r = new DetalleInfo();

            // Null arguments are logged and return the info object without setting Resultado.
            if (doc == null || parentView == null || point1 == null || point2 == null) {
                _logger.Error("DetailService", "Argumentos nulos en Crear");
                return r;
            }

            if (!VistaAdmite(parentView)) { r.Resultado = ResultadoDetalle.VistaNoAdmite; return r; }

            // Prefers the first Detail view family type in the document and falls back to the
            // parent view's own type.
            ElementId typeId = GetDetailTypeId(doc);
            if (typeId == ElementId.InvalidElementId) typeId = parentView.GetTypeId();
            if (typeId == null || typeId == ElementId.InvalidElementId) {
                r.Resultado = ResultadoDetalle.SinTipo;
                return r;
            }

            // Tamaño real de la región: los dos clics llegan en el plano de la vista, así que se
            // miden con sus ejes y no con la diferencia bruta de coordenadas.
            XYZ v = point2 - point1;
            // Projecting onto RightDirection and UpDirection measures the region as seen in the
            // view. For example, clicks 10 ft apart to the right and 4 ft up give 3.048 m by 1.219
            // m, and the larger 3.048 m goes to EscalaDetalle with the parent scale.
            double ancho = System.Math.Abs(v.DotProduct(parentView.RightDirection)) * MetrosPorPie;
            double alto  = System.Math.Abs(v.DotProduct(parentView.UpDirection)) * MetrosPorPie;
            int escala = ReglasVelteTec.EscalaDetalle(System.Math.Max(ancho, alto), parentView.Scale);

            using (var tx = new Transaction(doc, "Crear Detalle Inteligente (SDT)")) {
                try {
                    tx.Start();

                    // If creation returns null the transaction is rolled back and Resultado stays
                    // unset.
                    View detail = ViewSection.CreateCallout(doc, parentView.Id, typeId, point1, point2);
                    if (detail == null) {
                        _logger.Error("DetailService", "CreateCallout devolvió null");
                        tx.RollBack();
                        return r;
                    }

                    EncuadreVelteTec.AplicarNombre(doc, detail,
                        RalnoVan.Localization.Lang.Get("SDT_Nombre") + " - " + parentView.Name);
                    // The scale is passed as text of the form 1/N.
                    EncuadreVelteTec.AplicarEscala(detail, "1/" + escala);
                    EncuadreVelteTec.AplicarDetalle(detail, ViewDetailLevel.Fine);

                    tx.Commit();

                    r.Vista      = detail;
                    // Read back from the created view after commit, so it reflects the scale
                    // actually applied.
                    r.Escala     = detail.Scale;
                    r.Resultado  = ResultadoDetalle.Hecho;
                    _logger.Information("DetailService",
                        $"Detalle creado: {detail.Name} (ID: {detail.Id}) 1/{detail.Scale} región {ancho:F2}x{alto:F2} m");
                }
                catch (Exception ex) {
                    _logger.Error("DetailService", "Error al crear el detalle", ex);
                    // Rolls back only a transaction that is still open; Resultado becomes Error
                    // and Detalle carries the exception message.
                    if (tx.HasStarted() && !tx.HasEnded()) tx.RollBack();
                    r.Resultado = ResultadoDetalle.Error;
                    r.Detalle   = ex.Message;
                }
            }

            return r;
        }

        private static ElementId GetDetailTypeId(Document doc)
        {
            // First match in collector order; InvalidElementId when the document has none.
            var vf = new FilteredElementCollector(doc)
                .OfClass(typeof(ViewFamilyType))
                .Cast<ViewFamilyType>()
                .FirstOrDefault(v => v.ViewFamily == ViewFamily.Detail);
            return vf?.Id ?? ElementId.InvalidElementId;
        }
    }
}

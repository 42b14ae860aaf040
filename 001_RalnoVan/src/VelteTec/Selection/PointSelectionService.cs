/*
 * Wraps the Revit UI selection calls so that callers get points, boxes or point lists instead of
 * exceptions. SeleccionarPunto uses PickPoint only in the view types AdmitePickPoint accepts. When
 * PickPoint is not tried or throws, it falls back to picking a point on an element and also
 * reports that element. SeleccionarCaja tries PickBox and, if that throws, asks for two corners
 * through SeleccionarPunto. Revit's OperationCanceledException (the user pressing Esc) becomes
 * null, false or the end of the picking loop. Every other exception is logged and turned into
 * null, false, 0, BasisX or the points picked so far.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using RalnoVan.VelteTec.Interfaces;
using RalnoVan.VelteTec.Logging;
using RalnoVan.VelteTec.Utilities;
using OperationCanceledException = Autodesk.Revit.Exceptions.OperationCanceledException;

namespace RalnoVan.VelteTec.Selection
{
    /// <summary>
    /// Servicio de selección de puntos en Revit
    /// </summary>
    public class PointSelectionService : IPointSelector
    {
        /// <summary>
        /// Every instance uses the shared Logger.Instance.
        /// </summary>
        private readonly ILogger _logger = Logger.Instance;

        /// <summary>
        /// Selecciona un punto y devuelve, si se hizo sobre uno, el elemento bajo él.
        /// La selección de un lugar vacío es válida (devuelve el punto y elemento inválido).
        /// </summary>
        public XYZ SeleccionarPunto(UIDocument uiDocument, string mensaje, out ElementId elemento)
        {
            // The out value is set first so that every return path, including the null-document
            // one, leaves it as InvalidElementId unless an element is actually picked.
            elemento = ElementId.InvalidElementId;
            if (uiDocument == null)
            {
                _logger.Error("PointSelectionService", "UIDocument es nulo");
                return null;
            }

            // PickPoint no está disponible en todas las vistas; si falla se pasa a la
            // selección sobre elemento.
            if (AdmitePickPoint(uiDocument.ActiveView))
            {
                try
                {
                    // PickPoint gives no element, so elemento stays InvalidElementId on this path.
                    return uiDocument.Selection.PickPoint(mensaje);
                }
                catch (OperationCanceledException)
                {
                    // Esc here ends the whole call and does not fall through to element picking.
                    return null;
                }
                catch (Exception ex)
                {
                    // Any other failure is only logged as information, and control falls through
                    // to PickObject below, so the user is prompted again with the same message.
                    _logger.Information("PointSelectionService",
                        "PickPoint no disponible en esta vista (" + ex.GetType().Name + "); se pasa a selección sobre elemento");
                }
            }

            // Selección de un elemento y punto sobre él.
            try
            {
                // PointOnElement makes the reference carry the point on the element where the user
                // clicked, and GlobalPoint reads it below.
                Reference referencia = uiDocument.Selection.PickObject(
                    Autodesk.Revit.UI.Selection.ObjectType.PointOnElement,
                    mensaje);

                if (referencia == null)
                    return null;

                // The element id is stored before the point is worked out. If every fallback below
                // fails, the caller gets a null point with a valid element.
                elemento = referencia.ElementId;
                XYZ punto = referencia.GlobalPoint;

                if (punto == null)
                {
                    // Sin projection point: se usa el centro del localizador o de la caja
                    Element elemeto = uiDocument.Document.GetElement(referencia.ElementId);
                    // The "as" cast yields null for any element whose Location is not a
                    // LocationPoint, which sends it to the bounding box step.
                    XYZ centro = (elemeto?.Location as LocationPoint)?.Point;
                    if (centro == null)
                    {
                        // Passing null as the view asks for the element's model bounding box
                        // rather than one tied to a view. The midpoint of Min and Max becomes the
                        // point.
                        BoundingBoxXYZ bb = elemeto?.get_BoundingBox(null);
                        if (bb != null)
                            centro = (bb.Min + bb.Max) / 2;
                    }
                    // With neither a location point nor a bounding box, the method returns null
                    // here while elemento still holds the picked id.
                    punto = centro;
                }

                // A null punto makes the coordinates format as empty text rather than throwing.
                _logger.Information("PointSelectionService",
                    string.Format("Punto sobre elemento {0}: ({1:F2}, {2:F2}, {3:F2})",
                        elemento, punto?.X, punto?.Y, punto?.Z));
                return punto;
            }
            catch (OperationCanceledException)
            {
                return null;
            }
            catch (Exception ex)
            {
                _logger.Error("PointSelectionService", "Error al seleccionar punto", ex);
                return null;
            }
        }

        /// <summary>
        /// Selecciona dos puntos para definir un bounding box.
        /// </summary>
        public bool SeleccionarCaja(UIDocument uiDocument, string mensaje, out XYZ p1, out XYZ p2)
        {
            p1 = null;
            p2 = null;
            if (uiDocument == null)
                return false;

            try
            {
                // Min and Max of the picked box are handed back unchanged as p1 and p2.
                PickedBox caja = uiDocument.Selection.PickBox(PickBoxStyle.Directional, mensaje);
                if (caja != null && caja.Min != null && caja.Max != null)
                {
                    p1 = caja.Min;
                    p2 = caja.Max;
                    return true;
                }
                return false;
            }
            catch (OperationCanceledException)
            {
                // Esc returns false at once, without the two-corner fallback.
                return false;
            }
            catch (Exception ex)
            {
                // Any other failure falls through to asking for the two corners separately.
                _logger.Information("PointSelectionService",
                    "PickBox no disponible (" + ex.GetType().Name + "); se piden dos esquinas");
            }

            // Vista sin PickBox: se piden dos puntos como esquinas.
            ElementId basura;
            // Each corner goes through SeleccionarPunto, so it may fall back to element picking.
            // The element id it returns is thrown away, and both prompts show the same message.
            p1 = SeleccionarPunto(uiDocument, mensaje, out basura);
            // If the first corner is cancelled, the second prompt never appears and p2 stays null.
            if (p1 == null)
                return false;
            p2 = SeleccionarPunto(uiDocument, mensaje, out basura);
            // If the second corner fails, p1 keeps its value while the method returns false, so
            // callers must check the return value and not the out values.
            return p2 != null;
        }

        /// <summary>
        /// Vistas en las que se intenta PickPoint: plantas, alzados, secciones,
        /// detalles y vistas de dibujo.
        /// </summary>
        private static bool AdmitePickPoint(View vista)
        {
            // A null view sends SeleccionarPunto straight to element picking.
            if (vista == null) return false;
            if (vista is View3D) return false;

            switch (vista.ViewType)
            {
                case ViewType.FloorPlan:
                case ViewType.CeilingPlan:
                case ViewType.Elevation:
                case ViewType.DraftingView:
                case ViewType.EngineeringPlan:
                case ViewType.AreaPlan:
                case ViewType.Section:
                case ViewType.Detail:
                    return true;
                // Any view type not listed, and any 3D view, makes SeleccionarPunto skip PickPoint
                // and use element picking.
                default:
                    return false;
            }
        }

        /// <summary>
        /// Selecciona un punto en la vista activa
        /// </summary>
        public XYZ SelectPoint(UIDocument uiDocument, string message = "Seleccione un punto")
        {
            // Unlike SeleccionarPunto, this method has no element-picking fallback. In a view
            // where PickPoint throws, the error is logged and null is returned.
            if (uiDocument == null)
            {
                _logger.Error("PointSelectionService", "UIDocument es nulo");
                return null;
            }

            try
            {
                _logger.Information("PointSelectionService", "Iniciando selección: " + message);

                // Usar el método PickPoint de Revit
                XYZ point = uiDocument.Selection.PickPoint(message);

                if (point == null)
                {
                    _logger.Information("PointSelectionService", "Selección de punto cancelada por el usuario");
                    return null;
                }

                _logger.Information("PointSelectionService",
                    $"Punto seleccionado: X={point.X:F2}, Y={point.Y:F2}, Z={point.Z:F2}");

                return point;
            }
            catch (OperationCanceledException)
            {
                _logger.Information("PointSelectionService", "Selección cancelada (ESC)");
                return null;
            }
            catch (Exception ex)
            {
                _logger.Error("PointSelectionService", "Error inesperado en selección", ex);
                return null;
            }
        }

        /// <summary>
        /// Selecciona múltiples puntos (para polilíneas o líneas)
        /// </summary>
        public IList<XYZ> SelectPoints(UIDocument uiDocument, string message = "Seleccione puntos (ESC para terminar)")
        {
            // The list is created before the null check, so callers always get a non-null list,
            // which may be empty.
            var points = new List<XYZ>();

            if (uiDocument == null)
            {
                _logger.Error("PointSelectionService", "UIDocument es nulo");
                return points;
            }

            try
            {
                _logger.Information("PointSelectionService", "Iniciando selección múltiple de puntos");

                // count always equals points.Count and is shown in the prompt. After two picks the
                // prompt ends with " (2 seleccionados)".
                int count = 0;
                // Only Esc ends the loop normally. Any other exception escapes the inner try, and
                // the outer catch returns the points picked so far.
                while (true)
                {
                    try
                    {
                        XYZ point = uiDocument.Selection.PickPoint(message + $" ({count} seleccionados)");

                        // A null point is skipped without counting, and the loop prompts again.
                        if (point != null)
                        {
                            points.Add(point);
                            count++;
                            _logger.Information("PointSelectionService",
                                $"Punto {count} seleccionado: ({point.X:F2}, {point.Y:F2}, {point.Z:F2})");
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        _logger.Information("PointSelectionService",
                            $"Selección múltiple terminada. Total: {count} puntos");
                        break;
                    }
                }

                return points;
            }
            catch (Exception ex)
            {
                _logger.Error("PointSelectionService", "Error en selección múltiple", ex);
                return points;
            }
        }

        /// <summary>
        /// Calcula la distancia entre dos puntos
        /// </summary>
        public double GetDistance(XYZ point1, XYZ point2)
        {
            try
            {
                // Any exception from GeometryUtils gives 0, so a result of 0 can mean either no
                // distance or a failure.
                return GeometryUtils.GetDistance(point1, point2);
            }
            catch (Exception ex)
            {
                _logger.Error("PointSelectionService", "Error al calcular distancia", ex);
                return 0;
            }
        }

        /// <summary>
        /// Obtiene el vector normal entre dos puntos
        /// </summary>
        public XYZ GetPlanarNormal(XYZ point1, XYZ point2)
        {
            try
            {
                return GeometryUtils.GetHorizontalNormal(point1, point2);
            }
            catch (Exception ex)
            {
                _logger.Error("PointSelectionService", "Error al calcular normal planar", ex);
                // On failure the X axis is returned as the direction.
                return XYZ.BasisX;
            }
        }
    }
}

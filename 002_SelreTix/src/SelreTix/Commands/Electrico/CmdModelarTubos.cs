/*
 * Draws a conduit run interactively from a start point. The start comes from the preselection, a
 * picked piece of equipment or a picked point. OpenFromUiApp checks the service and document,
 * calls PipeSizing.EmpezarSinVuelos, and hands that call's return value back to
 * PipeSizing.ElegirAlcance in a finally block around Modelar. Modelar gets the start from
 * Arrancar, finds the nearest level, opens the modeless ModelarTubosWindow, and lets Dibujar add
 * steps inside one TransactionGroup. That group is then merged or rolled back.
 */
using System;
using System.Linq;

using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using SelreTix.Helpers;
using SelreTix.UI.Views;
using DrainVent;

namespace SelreTix.Commands.Electrico
{
    /// <summary>Filtro para elegir el equipo desde el que arranca el tubo.</summary>
    public sealed partial class FiltroEquipoMep : ISelectionFilter
    {
        /// <summary>Solo equipos con conectores MEP: de ahí puede salir un tubo.</summary>
        public bool AllowElement(Element elem) =>
            elem is FamilyInstance fi && fi.MEPModel?.ConnectorManager != null && !fi.MEPModel.ConnectorManager.Connectors.IsEmpty;

        /// <summary>
        /// Always false, so no sub-element reference passes. For the ObjectType.Element pick in
        /// Arrancar, acceptance rests on AllowElement.
        /// </summary>
        public bool AllowReference(Reference reference, XYZ position) => false;
    }

    /// <summary>
    /// Modela un conduit por el camino: desde un equipo (o desde el punto de
    /// arranque) hasta que pidas parar.
    ///
    /// Flujo: elegir por dónde se viene → lanzar la ventanita flotante (sin
    /// modal, para que se pueda pasar tranquilo por la vista) → ir pidiendo los
    /// puntos.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed partial class CmdModelarTubos : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            var result = OpenFromUiApp(commandData.Application, out string internalMessage);
            if (!string.IsNullOrEmpty(internalMessage)) message = internalMessage;
            return result;
        }

        public static Result OpenFromUiApp(UIApplication uiApp, out string message)
        {
            message = string.Empty;

            try
            {
                if (!App.IsServiceActive)
                {
                    App.ShowServicePortal();
                    if (!App.IsServiceActive)
                        return Result.Cancelled;
                }

                var uiDoc = uiApp.ActiveUIDocument;
                var doc = uiDoc?.Document;
                if (uiDoc is null || doc is null)
                {
                    Log.Warn("CmdModelarTubos: no hay documento activo");
                    return Result.Cancelled;
                }

                var vista = doc.ActiveView;
                // The value EmpezarSinVuelos returns is kept so the finally block can hand it to
                // ElegirAlcance. That restore runs even when Modelar throws, for example when the
                // user presses Esc during a pick.
                var alcance = PipeSizing.EmpezarSinVuelos(doc, vista, PipeSizing.AlcanceQueConvieneEn(doc, vista));

                try
                {
                    Modelar(uiApp, uiDoc, doc, vista);
                }
                finally
                {
                    PipeSizing.ElegirAlcance(doc, vista, alcance);
                }

                return Result.Succeeded;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                return Result.Cancelled;
            }
            catch (Exception ex)
            {
                Log.Error("CmdModelarTubos failed", ex);
                message = ex.Message;
                return Result.Failed;
            }
        }

        /// <summary>
        /// Changes made while grupo is started are kept only when the user ends without cancelling
        /// and at least one step exists. In that case they are assimilated into one undo entry
        /// named by Tub_Transaccion; otherwise they are rolled back as a whole.
        /// </summary>
        private static void Modelar(UIApplication uiApp, UIDocument uiDoc, Document doc, View vista)
        {
            // Lo primero: por dónde se viene. Sin eso no hay nada que pintar.
            var inicio = Arrancar(uiDoc, doc);
            if (inicio is null)
                return;

            // El tubo va al nivel del punto de arranque - no al de la vista.
            var nivel = PipeSizing.NivelMasCercano(doc, vista, inicio.Punto.Z);
            if (nivel is null)
            {
                // With no level found, the user is told and the method leaves before any window or
                // transaction group exists, so there is nothing to undo.
                VentanaRevit.Preguntar(
                    Localization.Lang.Get("Tub_Title"),
                    Localization.Lang.Get("Tub_SinNivel"));
                return;
            }

            var ventana = new ModelarTubosWindow(doc, vista, inicio);
            // Show returns at once and leaves the view usable while points are picked. The
            // window's state is read afterwards through Cancelado.
            ventana.Show();

            var pasos = new System.Collections.Generic.List<RouteResult>();
            var grupo = new TransactionGroup(doc, Localization.Lang.Get("Tub_Transaccion"));
            try
            {
                grupo.Start();

                Dibujar(uiDoc, doc, vista, ventana, nivel, inicio, pasos);

                // Se puede parar antes de terminar recorriendo - la ventana no se
                // bloquea nunca, es flotante y se cierra cuando quieres.
                bool quedo = !ventana.Cancelado && pasos.Count > 0;
                // For example, three steps drawn and then Cancelado set give quedo false, so all
                // three are rolled back. Zero steps also roll back.
                if (quedo)
                    grupo.Assimilate();
                else
                    grupo.RollBack();

                ventana.Close();

                if (!quedo)
                    return;

                // Every element created by every step is selected, flattened from each
                // RouteResult's Nuevos.
                VentanaRevit.Seleccionar(uiApp, pasos.SelectMany(p => p.Nuevos).ToList());
                Log.Info("CmdModelarTubos: " + Resumen(pasos));
            }
            finally
            {
                // Releases the group on every path, including an exception thrown by Dibujar; such
                // an exception skips the Close above, so the window is closed here if still shown.
                if (ventana.IsVisible) ventana.Close();
                grupo?.Dispose();
            }
        }

        private static string Resumen(System.Collections.Generic.List<RouteResult> pasos)
        {
            // For example, four steps with one Codo, two Caja and no SinCaja give Tub_Creado
            // formatted with 4 and 1, then Tub_ConCajas with 2, joined by a middle dot. A zero
            // count adds no part.
            var partes = new System.Collections.Generic.List<string> { string.Format(Localization.Lang.Get("Tub_Creado"), pasos.Count, pasos.Count(p => p.Codo)) };
            int conCaja = pasos.Count(p => p.Caja);
            int sinCaja = pasos.Count(p => p.SinCaja);
            if (conCaja > 0) partes.Add(string.Format(Localization.Lang.Get("Tub_ConCajas"), conCaja));
            if (sinCaja > 0) partes.Add(string.Format(Localization.Lang.Get("Tub_SinCaja"), sinCaja));
            return string.Join(" · ", partes);
        }

        /// <summary>
        /// Las dos formas de dar el arranque: o se toca un equipo de los que ya
        /// están en el modelo, o se marca un punto. De una manera u otra el
        /// resultado es un punto - donde empieza el tubo que estás dibujando.
        /// </summary>
        private static EquipmentLink Arrancar(UIDocument uiDoc, Document doc)
        {
            // A usable preselection wins, and no question is asked.
            var directo = DePreseleccion(uiDoc, doc);
            if (directo is not null)
                return directo;

            bool desdeEquipo = VentanaRevit.Preguntar(
                Localization.Lang.Get("Tub_Title"),
                Localization.Lang.Get("Tub_DesdeEquipo"));

            if (desdeEquipo)
            {
                // Esc here throws OperationCanceledException, which OpenFromUiApp turns into
                // Cancelled after its finally block has run.
                var referencia = uiDoc.Selection.PickObject(
                    ObjectType.Element, new FiltroEquipoMep(), Localization.Lang.Get("Tub_PideEquipo"));
                return referencia is null ? null : PipeSizing.EquipoADatos(doc, referencia.ElementId);
            }

            var punto = uiDoc.Selection.PickPoint(Localization.Lang.Get("Tub_PideArranque"));
            // PickPoint gives internal units (feet), and each coordinate is converted; for
            // example, X = 10 becomes 3.048 m. Only Punto is set on this link.
            return new EquipmentLink { Punto = new Point3(AMetros(punto.X), AMetros(punto.Y), AMetros(punto.Z)) };
        }

        /// <summary>Un único equipo con conectores ya seleccionado es el arranque; si no, null.</summary>
        private static EquipmentLink DePreseleccion(UIDocument uiDoc, Document doc)
        {
            var filtro = new FiltroEquipoMep();
            var equipos = uiDoc.Selection.GetElementIds().Where(id => filtro.AllowElement(doc.GetElement(id))).ToList();
            return equipos.Count == 1 ? PipeSizing.EquipoADatos(doc, equipos[0]) : null;
        }

        /// <summary>
        /// Pide puntos hasta que se termine. Cada punto, pegado al rumbo, es un tramo nuevo unido al
        /// anterior; una petición de la ventana (tecla, cota, deshacer) suelta la selección y se
        /// atiende antes de seguir. Un Esc sin petición pendiente termina.
        /// </summary>
        private static void Dibujar(UIDocument uiDoc, Document doc, View vista, ModelarTubosWindow ventana, Level nivel,
            EquipmentLink inicio, System.Collections.Generic.List<RouteResult> pasos)
        {
            while (!ventana.Terminado)
            {
                if (ventana.TeclaPendiente is not null) { ventana.AtenderTecla(); continue; }
                if (ventana.DeshacerPendiente) { Deshacer(doc, ventana, pasos); continue; }
                if (ventana.AlturaPendiente)
                {
                    double? cota = ventana.AtenderAltura();
                    Point3 punta = ventana.Trazo.Punta;
                    if (ventana.Trazo.EsVertical && cota is double z && Math.Abs(z - punta.Z) >= RouteMath.MINIMO_TRAMO_M)
                        Agregar(doc, ventana, nivel, inicio, new Point3(punta.X, punta.Y, z), pasos);
                    continue;
                }

                XYZ marcado;
                try
                {
                    marcado = uiDoc.Selection.PickPoint(ventana.Aviso());
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                {
                    if (ventana.HayPendiente) continue;
                    return;
                }
                // En vertical la cota llega desde la ventana, no de un punto.
                if (ventana.Trazo.EsVertical) continue;
                Point3 destino = ventana.Pegar(new Point3(AMetros(marcado.X), AMetros(marcado.Y), ventana.Trazo.Punta.Z));
                if (destino.DistanceTo(ventana.Trazo.Punta) >= RouteMath.MINIMO_TRAMO_M)
                    Agregar(doc, ventana, nivel, inicio, destino, pasos);
            }
        }

        /// <summary>Crea en el modelo el tramo de la punta al destino y lo suma al trazo; si falla, no queda nada de él.</summary>
        private static void Agregar(Document doc, ModelarTubosWindow ventana, Level nivel, EquipmentLink inicio, Point3 destino,
            System.Collections.Generic.List<RouteResult> pasos)
        {
            Route trazo = ventana.Trazo;
            var tramo = new Segment
            {
                Start = trazo.Punta,
                End = destino,
                Rumbo = trazo.Rumbo ?? new Point3(destino.X - trazo.Punta.X, destino.Y - trazo.Punta.Y, 0).Normalized(),
                Vertical = trazo.EsVertical,
                PendientePct = trazo.EsVertical ? 0 : trazo.PendientePct
            };
            using (var t = new Transaction(doc, Localization.Lang.Get("Tub_Transaccion")))
            {
                t.Start();
                RouteResult paso = PipeSizing.CrearTramo(doc, tramo, ventana.Familia, ventana.TipoActual?.Id ?? ElementId.InvalidElementId,
                    ventana.SistemaId ?? ElementId.InvalidElementId, ventana.DiametroMm, nivel, pasos.LastOrDefault()?.Conduit, inicio);
                if (!paso.Hecho)
                {
                    t.RollBack();
                    Log.Warn("CmdModelarTubos: " + paso.Error);
                    return;
                }
                t.Commit();
                pasos.Add(paso);
            }
            trazo.Tramos.Add(tramo);
            ventana.Actualizar();
        }

        /// <summary>Quita del modelo lo que creó el último tramo y el tramo del trazo.</summary>
        private static void Deshacer(Document doc, ModelarTubosWindow ventana, System.Collections.Generic.List<RouteResult> pasos)
        {
            if (pasos.Count > 0)
            {
                using (var t = new Transaction(doc, Localization.Lang.Get("Tub_Deshacer")))
                {
                    t.Start();
                    doc.Delete(pasos[pasos.Count - 1].Nuevos);
                    t.Commit();
                }
                pasos.RemoveAt(pasos.Count - 1);
            }
            ventana.AtenderDeshacer();
        }

        /// <summary>
        /// For example, 1 internal foot gives 0.3048.
        /// </summary>
        private static double AMetros(double pies)
            => UnitUtils.ConvertFromInternalUnits(pies, UnitTypeId.Meters);
    }
}

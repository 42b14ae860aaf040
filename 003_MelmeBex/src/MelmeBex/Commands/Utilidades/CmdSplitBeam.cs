/*
 * Splits straight structural beams in a loop. The user picks a beam and a point, and the point is
 * projected onto the beam's line. In one transaction per split, a new instance of the same type is
 * placed from that point to the original end, and the original is shortened to end at the point.
 * CopyParam then copies a fixed parameter list to the new piece. The loop ends when a pick is
 * cancelled, and the number of successful splits is shown in a result window.
 */
using System;
using System.Linq;
using System.Windows.Interop;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using MelmeBex.UI.Views;
using Diagnostics2;
using Lang = MelmeBex.Localization.Lang;

namespace MelmeBex.Commands.Utilidades
{
    /// <summary>
    /// Divide una viga en el punto que indica el usuario.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class CmdSplitBeam : IExternalCommand
    {
        // Parámetros que se copian de la viga original al nuevo tramo.
        private static readonly BuiltInParameter[] AConservar =
        {
            BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS,
            (BuiltInParameter)(-1001571),
            (BuiltInParameter)(-1001572),
            (BuiltInParameter)(-1001586),
            (BuiltInParameter)(-1001381),
            (BuiltInParameter)(-1005500),
            (BuiltInParameter)(-1152362),
            (BuiltInParameter)(-1152364),
            (BuiltInParameter)(-1152363),
            (BuiltInParameter)(-1152365),
            (BuiltInParameter)(-1152357),
            (BuiltInParameter)(-1152358)
        };

        public Result Execute(
            ExternalCommandData commandData,
            ref string message,
            Autodesk.Revit.DB.ElementSet elements)
        {
            using var busy = ContractDocuments.BusyIndicator.Begin2(Lang.Get("Busy_Working"), "");

// When the service is inactive the portal is shown once and the state is read again; the command
// cancels only if it is still inactive after that.
if (!App.IsServiceActive)
{
    App.ShowServicePortal();
    if (!App.IsServiceActive) return Result.Cancelled;
}
            try
            {
                var uiapp = commandData.Application;
                var uidoc = uiapp.ActiveUIDocument;
                var doc = uidoc?.Document;
                if (doc == null)
                {
                    Dialogs.Show("Evvilin", Lang.Get("Common_NoDocument"), null);
                    return Result.Cancelled;
                }

                var creadas = 0;
                // Each pass handles one split. A cancelled pick is the normal way out, and an
                // unusable pick just starts the next pass without any message.
                while (true)
                {
                    Reference refViga;
                    XYZ partes;
                    try
                    {
                        // The filter already limits picks to framing with a straight line, but the
                        // element is read back from the reference and checked again below.
                        refViga = uidoc.Selection.PickObject(ObjectType.Element, new BeamFilter(), Lang.Get("Util_SplitBeam_Pick"));
                        partes  = uidoc.Selection.PickPoint(Lang.Get("Util_SplitBeam_Point"));
                    }
                    catch (Autodesk.Revit.Exceptions.OperationCanceledException) { break; }

                    var fi = doc.GetElement(refViga) as FamilyInstance;
                    if (fi == null) continue;
                    var lc = fi.Location as LocationCurve;
                    if (lc == null || !(lc.Curve is Line linea)) continue;

                    // Proyecta el punto sobre la línea de la viga.
                    var proyeccion = linea.Project(partes);
                    // Project gives the closest point on the line; a null result skips this pick.
                    if (proyeccion == null) continue;
                    var punto = proyeccion.XYZPoint;
                    var inicio = linea.GetEndPoint(0);
                    // The endpoints are read before anything changes, because the original's curve
                    // is rewritten later and the new piece must still reach the old end. With the
                    // 0.2 margin, a beam running from 0 to 10 rejects a point projected at 9.9.
                    var fin    = linea.GetEndPoint(1);
                    // No partir cerca de los extremos (evita tramos de longitud ~0).
                    if (punto.DistanceTo(inicio) < 0.2 || punto.DistanceTo(fin) < 0.2) continue;

                    using (var t = new Transaction(doc, "Dividir Viga · Evvilin"))
                    {
                        t.Start();
                        try
                        {
                            var symbol = fi.Symbol;
                            // An inactive type must be activated before an instance can be placed
                            // with it; the regeneration follows the activation.
                            if (!symbol.IsActive) { symbol.Activate(); doc.Regenerate(); }

                            // The new beam takes the original's reference level; when that
                            // parameter is missing, the id is invalid and level is null.
                            var levelId = fi.get_Parameter(BuiltInParameter.INSTANCE_REFERENCE_LEVEL_PARAM)?.AsElementId()
                                          ?? ElementId.InvalidElementId;
                            var level = doc.GetElement(levelId) as Level;

                            // Segunda mitad: del punto al final original.
                            var segundaLinea = Line.CreateBound(punto, fin);
                            // Created before the original is shortened, from the projected point
                            // to the saved end, so the two pieces together span the original
                            // length.
                            var fiNueva = doc.Create.NewFamilyInstance(
                                segundaLinea, symbol, level, StructuralType.Beam);

                            // La original queda con la primera mitad: del inicio al punto.
                            lc.Curve = Line.CreateBound(inicio, punto);
                            doc.Regenerate();

                            // Copia los parámetros de la viga original al nuevo tramo.
                            foreach (var bip in AConservar) CopyParam(fi, fiNueva, bip);

                            creadas++;
                            t.Commit();
                        }
                        catch (Exception ex)
                        {
                            // A failure undoes only this split. A failed rollback is logged on its
                            // own, and the loop moves on to the next pick.
                            try { t.RollBack(); }
                            catch (Exception exRb) { ErrorLogger.LogException("Utilidades", "CmdSplitBeam.Execute", exRb); }
                            ErrorLogger.Error("MelmeBex", "CmdSplitBeam.Execute", $"[SplitBeam] {ex.Message}", ex);
                        }
                    }
                }

                // The window is always built but only shown when at least one split succeeded,
                // owned by the application's main window handle.
                var vRes = new UtilResultWindow(Lang.Get("Util_SplitBeam"), creadas.ToString(),
                    Lang.Get("Util_SplitBeam_Done"));
                var hRes = uiapp.MainWindowHandle;
                if (hRes != IntPtr.Zero) new WindowInteropHelper(vRes).Owner = hRes;
                if (creadas > 0) vRes.ShowDialog();
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                message = ex.Message;
                return Result.Failed;
            }
        }

        /// <summary>Filtro: solo vigas (armazón estructural con línea de ubicación recta).</summary>
        private sealed class BeamFilter : ISelectionFilter
        {
            public bool AllowElement(Element e) =>
                e.Category != null &&
                e.Category.Id.IntegerValue == (int)BuiltInCategory.OST_StructuralFraming &&
                e.Location is LocationCurve lc && lc.Curve is Line;

            public bool AllowReference(Reference r, XYZ p) => false;
        }

        /// <summary>
        /// Copies one value by storage type. A missing, read-only or empty parameter, or one whose
        /// storage types differ, is skipped. Exceptions are logged, so one parameter never stops a
        /// split.
        /// </summary>
        private static void CopyParam(Element from, Element to, BuiltInParameter bip)
        {
            try
            {
                var pOrigen = from.get_Parameter(bip);
                var pDestino = to.get_Parameter(bip);
                if (pOrigen == null || pDestino == null || pDestino.IsReadOnly) return;
                if (!pOrigen.HasValue) return;
                if (pOrigen.StorageType != pDestino.StorageType) return;
                switch (pOrigen.StorageType)
                {
                    case StorageType.String: pDestino.Set(pOrigen.AsString() ?? ""); break;
                    case StorageType.Double: pDestino.Set(pOrigen.AsDouble()); break;
                    case StorageType.Integer: pDestino.Set(pOrigen.AsInteger()); break;
                    case StorageType.ElementId: pDestino.Set(pOrigen.AsElementId()); break;
                }
            }
            catch (Exception ex) { ErrorLogger.LogException("Utilidades", "CmdSplitBeam.CopyParam", ex); }
        }
    }

}

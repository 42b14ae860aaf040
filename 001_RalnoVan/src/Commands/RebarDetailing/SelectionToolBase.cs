/*
 * Selects the bars hosted in chosen elements. CmdSelectRebarInHost passes its body to
 * SelectionToolBase.Run, which checks for an active document and service. Run then builds a
 * RebarService and turns cancellation and exceptions into Revit results. The body takes the
 * non-bar elements from the current selection, or asks for a pick limited by NonRebarFilter when
 * there are none. It then replaces the selection with the bars found in those hosts and reports
 * the counts. RebarSelectionOrPick is the bar-side counterpart: it keeps preselected bars, or asks
 * for a pick limited by RebarOnlyFilter.
 */
using System;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using RalnoVan.Helpers;
using RalnoVan.Localization;
using RalnoVan.UI.Views;

namespace RalnoVan.Commands.RebarDetailing;

/// <summary>
/// Comando Revit: seleccionar barras hospedadas en los elementos escogidos.
/// (documento activo y servicio activo se validan en SelectionToolBase.Run).
/// </summary>
[Transaction(TransactionMode.ReadOnly)]
public sealed class CmdSelectRebarInHost : IExternalCommand
{
    /// <summary>
    /// The body runs inside Run, so it may assume a document is open and the service is active.
    /// </summary>
    public Result Execute(ExternalCommandData data, ref string message, ElementSet elements) =>
        SelectionToolBase.Run(data, ref message, nameof(CmdSelectRebarInHost), (uidoc, svc) =>
        {
            // Pre-selección si ya había elementos que no son barras; si no, Pick.
            var hosts = uidoc.Selection.GetElementIds()
                .Where(id => uidoc.Document.GetElement(id) is not Rebar)
                .ToList();
            // Bars in the preselection are ignored, so a selection made only of bars still leads
            // to the pick prompt.
            if (hosts.Count == 0)
            {
                var refs = SeleccionPrevia.Pedir(uidoc, new SelectionToolBase.NonRebarFilter(),
                    Lang.Get("SelR_PickHosts"));
                hosts = refs.Select(r => r.ElementId).ToList();
            }
            // An empty host list, for example a pick that returned no references, ends the command
            // as Cancelled without showing a dialog.
            if (hosts.Count == 0) return Result.Cancelled;

            var encontrados = svc.CollectRebarsFromHosts(hosts);
            if (encontrados.Count == 0)
            {
                // Newlines in the translated button label are replaced by spaces so the dialog
                // title stays on one line.
                EvvilinDialog.Show(Lang.Get("Btn_SelectInHost").Replace("\n", " "),
                    Lang.Get("SelR_NoRebarFound"));
                return Result.Cancelled;
            }

            // This replaces the whole selection, so the host elements are no longer selected
            // afterwards.
            uidoc.Selection.SetElementIds(encontrados);

            Log.Info($"CmdSelectRebarInHost: {encontrados.Count} barras en {hosts.Count} elementos");
            // The format receives the bar count first, then the host count. For example, 12 bars
            // found in 3 hosts fill the placeholders as 12 and 3.
            EvvilinDialog.Show(Lang.Get("Btn_SelectInHost").Replace("\n", " "),
                string.Format(Lang.Get("SelR_InHostDone"), encontrados.Count, hosts.Count));
            return Result.Succeeded;
        });
}

/// <summary>
/// Logica compartida para los comandos de seleccion directa de barras.
/// </summary>
internal static class SelectionToolBase
{
    /// <summary>Envoltura comun: documento activo, guarda de servicio y captura de
    /// errores. El cuerpo recibe el documento y el servicio de barras.</summary>
    public static Result Run(ExternalCommandData data, ref string message,
        string name, Func<UIDocument, RalnoVan.Services.RebarService, Result> body)
    {
        UIDocument? uidoc = data.Application.ActiveUIDocument;
        // The null-conditional check covers both a missing UI document and a missing document. It
        // runs before the try, so this dialog is never routed through the error logging.
        if (uidoc?.Document == null)
        {
            EvvilinDialog.Show("RalnoVan", Lang.Get("Common_NoDocument"));
            return Result.Cancelled;
        }

        try
        {
            // If the service is inactive, the portal is shown once and the state is read again.
            // Only an activation made there lets the body run.
            if (!App.IsServiceActive)
            {
                App.ShowServicePortal();
                if (!App.IsServiceActive) return Result.Cancelled;
            }

            // Each run builds a new RebarService bound to the active document and returns the
            // body's own result.
            return body(uidoc, new RalnoVan.Services.RebarService(uidoc.Document));
        }
        catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return Result.Cancelled; }
        catch (Exception ex)
        {
            // The command name passed in prefixes the log entry, so failures can be traced to the
            // tool that raised them.
            Log.Error(name + " failed", ex);
            message = ex.Message;
            return Result.Failed;
        }
    }

    /// <summary>
    /// Filtro para aceptar solo barras.
    /// </summary>
    /// <summary>Figures of a set of bars, as RebarService.GetStats reports them.</summary>
    public sealed class RebarStats
    {
        public int Sets { get; set; }
        public int Bars { get; set; }
        public double TotalLengthM { get; set; }
        public double WeightKg { get; set; }
        public Dictionary<double, (int bars, double kg)> ByDiameter { get; } = new Dictionary<double, (int bars, double kg)>();
        public List<string> Shapes { get; } = new List<string>();
        public List<string> Marks { get; } = new List<string>();
    }

    private sealed class RebarOnlyFilter : ISelectionFilter
    {
        /// <summary>
        /// Only Rebar elements can be picked.
        /// </summary>
        public bool AllowElement(Element e) => e is Rebar;
        /// <summary>
        /// Returning false for every reference restricts picks to whole elements, never faces or
        /// edges.
        /// </summary>
        public bool AllowReference(Reference r, XYZ p) => false;
    }

    /// <summary>
    /// Filtro que acepta los elementos con categoria que no son barras.
    /// </summary>
    internal sealed class NonRebarFilter : ISelectionFilter
    {
        /// <summary>
        /// Bars are rejected, and so are elements without a category.
        /// </summary>
        public bool AllowElement(Element e)
            => e is not Rebar && e.Category != null;

        /// <summary>
        /// Returning false for every reference means only whole elements can be picked.
        /// </summary>
        public bool AllowReference(Reference r, XYZ p) => false;
    }

    /// <summary>
    /// Si la seleccion ya tiene barras, las devuelve; si no, pide pick por filtro.
    /// </summary>
    public static System.Collections.Generic.List<ElementId> RebarSelectionOrPick(UIDocument uidoc, string prompt)
    {
        // Only preselected ids that resolve to Rebar are kept; other selected elements are
        // ignored.
        var preexist = uidoc.Selection.GetElementIds()
            .Where(id => uidoc.Document.GetElement(id) is Rebar).ToList();
        // Any preselected bar skips the prompt, and the bars are returned in selection order.
        if (preexist.Count > 0) return preexist;
        var refs = SeleccionPrevia.Pedir(uidoc, new RebarOnlyFilter(), prompt);
        // The pick is limited by RebarOnlyFilter, so every returned id belongs to a bar.
        return refs.Select(r => r.ElementId).ToList();
    }
}

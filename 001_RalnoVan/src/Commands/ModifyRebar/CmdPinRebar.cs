/*
 * Places pin rebars between two existing bars that the user picks one after the other. Once both
 * picks resolve to Rebar elements, the document's bar type and rebar shape names are sorted for
 * PinRebarWindow, which receives a fresh PinRebarConfig. After the dialog closes with OK, that
 * config is validated and then passed with both bars to PinRebarPlacer inside a single
 * transaction. Every early exit before the transaction returns Cancelled without touching the
 * model.
 */
using System;

namespace RalnoVan.Commands.ModifyRebar;
[Autodesk.Revit.Attributes.TransactionAttribute(Autodesk.Revit.Attributes.TransactionMode.Manual)]
public sealed class CmdPinRebar : Autodesk.Revit.UI.IExternalCommand
{
    public Autodesk.Revit.UI.Result Execute(Autodesk.Revit.UI.ExternalCommandData commandData, ref string message, Autodesk.Revit.DB.ElementSet elements)
    {
        Autodesk.Revit.UI.UIDocument uiDoc = commandData.Application.ActiveUIDocument;
        Autodesk.Revit.DB.Document doc = uiDoc.Document;
        try
        {
            // The check runs twice: when the first one fails, the service portal is shown, and
            // only a second failed check after it closes ends the command.
            if (!global::RalnoVan.App.IsActivated())
            {
                global::RalnoVan.App.ShowServicePortal();
                if (!global::RalnoVan.App.IsActivated())
                {
                    return Autodesk.Revit.UI.Result.Cancelled;
                }
            }
            // Each pick has its own prompt and the same filter, so the first and second bar keep
            // their order when they are handed to the placer.
            Autodesk.Revit.DB.Reference firstRef = uiDoc.Selection.PickObject(Autodesk.Revit.UI.Selection.ObjectType.Element, new global::RebarPlacement.RebarSelectionFilter(), RalnoVan.Localization.Lang.Get("PinRebar_SelFirst"));
            Autodesk.Revit.DB.Reference secondRef = uiDoc.Selection.PickObject(Autodesk.Revit.UI.Selection.ObjectType.Element, new global::RebarPlacement.RebarSelectionFilter(), RalnoVan.Localization.Lang.Get("PinRebar_SelSecond"));
            Autodesk.Revit.DB.Structure.Rebar rebar1 = doc.GetElement(firstRef.ElementId) as Autodesk.Revit.DB.Structure.Rebar;
            Autodesk.Revit.DB.Structure.Rebar rebar2 = doc.GetElement(secondRef.ElementId) as Autodesk.Revit.DB.Structure.Rebar;
            // A reference whose element is not a Rebar after the as cast makes the command cancel
            // before any dialog opens.
            if ((object)rebar1 == null || (object)rebar2 == null)
            {
                return Autodesk.Revit.UI.Result.Cancelled;
            }
            System.Collections.Generic.List<string> barTypeNames = System.Linq.Enumerable.ToList<string>(System.Linq.Enumerable.OrderBy<string, string>(System.Linq.Enumerable.Select<Autodesk.Revit.DB.Structure.RebarBarType, string>(System.Linq.Enumerable.Cast<Autodesk.Revit.DB.Structure.RebarBarType>(new Autodesk.Revit.DB.FilteredElementCollector(doc).OfClass(typeof(Autodesk.Revit.DB.Structure.RebarBarType))), ((Autodesk.Revit.DB.Structure.RebarBarType bt) => ((Autodesk.Revit.DB.Element)bt).Name)), ((string n) => n)));
            System.Collections.Generic.List<string> shapeNames = System.Linq.Enumerable.ToList<string>(System.Linq.Enumerable.OrderBy<string, string>(System.Linq.Enumerable.Select<Autodesk.Revit.DB.Structure.RebarShape, string>(System.Linq.Enumerable.Cast<Autodesk.Revit.DB.Structure.RebarShape>(new Autodesk.Revit.DB.FilteredElementCollector(doc).OfClass(typeof(Autodesk.Revit.DB.Structure.RebarShape))), ((Autodesk.Revit.DB.Structure.RebarShape s) => ((Autodesk.Revit.DB.Element)s).Name)), ((string n) => n)));
            global::RalnoVan.Models.PinRebarConfig config = new global::RalnoVan.Models.PinRebarConfig();
            global::RalnoVan.UI.Views.PinRebarWindow win = new global::RalnoVan.UI.Views.PinRebarWindow(config, barTypeNames, shapeNames);
            // A null dialog result, such as from closing the window, counts as false and cancels
            // just as Cancel does.
            if (!global::RebarPlacement.DialogExtensions.ShowDialogSafe(win).GetValueOrDefault())
            {
                return Autodesk.Revit.UI.Result.Cancelled;
            }
            // Validation reads the values left in config after the dialog, and any error aborts
            // before a transaction exists, so nothing needs rolling back.
            System.Collections.Generic.List<string> validationErrors = global::RebarPlacement.RebarConfigValidator.ValidatePin(config);
            if (validationErrors.Count > 0)
            {
                Autodesk.Revit.UI.TaskDialog.Show(RalnoVan.Localization.Lang.Get("Validation_Title"), RalnoVan.Localization.Lang.Get("Validation_ErrorPrefix") + "\n" + global::RebarPlacement.RebarConfigValidator.JoinMessages(validationErrors));
                return Autodesk.Revit.UI.Result.Cancelled;
            }
            global::RebarPlacement.RebarLogger.LogInfo("CmdPinRebar: generating pin rebar");
            using Autodesk.Revit.DB.Transaction trans = new Autodesk.Revit.DB.Transaction(doc, RalnoVan.Localization.Lang.Get("Tx_PinRebar"));
            trans.Start();
            global::RebarPlacement.PinRebarPlacer placer = new global::RebarPlacement.PinRebarPlacer(doc);
            placer.PlacePinRebars(rebar1, rebar2, config);
            trans.Commit();
            global::RebarPlacement.RebarLogger.LogInfo("CmdPinRebar: completed");
            return Autodesk.Revit.UI.Result.Succeeded;
        }
        catch (Autodesk.Revit.Exceptions.OperationCanceledException)
        {
            // Pressing Escape during either pick raises this exception, and it is reported as
            // Cancelled rather than Failed.
            return Autodesk.Revit.UI.Result.Cancelled;
        }
        catch (Exception ex)
        {
            // Any other failure is logged with its context, and its text goes into the ref message
            // so Revit can show it with the Failed result.
            global::RebarPlacement.RebarLogger.LogExceptionWithContext("CmdPinRebar failed", ex);
            message = ex.Message;
            return Autodesk.Revit.UI.Result.Failed;
        }
    }
}

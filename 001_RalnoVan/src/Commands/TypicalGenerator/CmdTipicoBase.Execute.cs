/*
 * The run shared by the typical-sheet commands, which no part held: behind the licence check the
 * type selection window lists the category's types (restricted by the subclass's filter) with the
 * sheet options; the ticked instances are read into types, the types become the sheet's input,
 * and the sheet is laid out in one transaction and opened. With nothing readable the user is told
 * and nothing is made.
 */
using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RalnoVan.Helpers;
using RalnoVan.Localization;
using RalnoVan.UI.Views;
using RebarPlacement;

namespace RalnoVan.Commands.TypicalGenerator;

public abstract partial class CmdTipicoBase<TTipo>
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        UIDocument? uidoc = commandData.Application.ActiveUIDocument;
        if (uidoc?.Document == null)
        {
            EvvilinDialog.Show("RalnoVan", Lang.Get("Common_NoDocument"));
            return Result.Cancelled;
        }
        Document doc = uidoc.Document;
        try
        {
            if (!App.IsServiceActive)
            {
                App.ShowServicePortal();
                if (!App.IsServiceActive) return Result.Cancelled;
            }

            var ventana = new TypicalSelectionWindow(uidoc, Categoria, Lang.Get(ClaveVentana), Filtro);
            if (DialogExtensions.ShowDialogSafe(ventana) != true) return Result.Cancelled;

            var tipos = LeerTipos(doc, ventana.SelectedElementIds);
            if (tipos.Count == 0)
            {
                EvvilinDialog.Show(Lang.Get(ClaveVentana), Lang.Get(ClaveSinDatos));
                return Result.Cancelled;
            }

            ViewSheet hoja;
            using (var t = new Transaction(doc, Lang.Get(ClaveTransaccion)))
            {
                t.Start();
                hoja = new TypicalSheetBuilder(doc, ventana.Opciones).Construir(Entrada(doc, tipos));
                t.Commit();
            }
            uidoc.ActiveView = hoja;
            EvvilinDialog.Show(Lang.Get(ClaveVentana), Lang.Get(ClaveHecho) + " " + hoja.SheetNumber);
            return Result.Succeeded;
        }
        catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return Result.Cancelled; }
        catch (Exception ex)
        {
            Log.Error(GetType().Name + " failed", ex);
            message = ex.Message;
            return Result.Failed;
        }
    }
}

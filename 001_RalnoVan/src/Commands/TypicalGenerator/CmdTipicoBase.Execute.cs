/*
 * The run shared by the typical-sheet commands, which no part held: behind the licence check the
 * type selection window lists the category's types (restricted by the subclass's filter) with the
 * sheet options; the ticked instances are read into types, the types become the sheet's input,
 * and the sheet is laid out in one transaction and opened. With nothing readable the user is told
 * and nothing is made.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RalnoVan.Commands.RebarDetailing;
using RalnoVan.Helpers;
using RalnoVan.Localization;
using RalnoVan.UI.Views;
using RebarPlacement;

namespace RalnoVan.Commands.TypicalGenerator;

public abstract partial class CmdTipicoBase<TTipo>
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        => SelectionToolBase.Run(commandData, ref message, GetType().Name, (uidoc, svc) =>
        {
            Document doc = uidoc.Document;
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
        });
}

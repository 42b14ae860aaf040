/*
 * Shared helpers for the memory commands. Preparar resolves the active UI document and its
 * document, and shows the standard no-document notice when they are missing. ElegirRanura opens
 * the slot window over a given store and mode and returns the slot the user chose.
 */
using Autodesk.Revit.UI;
using MelmeBex.Localization;
using MelmeBex.UI.Views;
using ViewTemplateDefaults;
using Dialogs = Diagnostics2.Dialogs;
using MessageIcon = Diagnostics2.Dialogs.MessageIcon;

namespace MelmeBex.Commands.Utilidades
{
    /// <summary>Piezas comunes de los comandos de la Memoria de cálculo.</summary>
    internal static class MemoriaUi
    {
        /// <summary>
        /// Documento activo o aviso estándar y falso si no hay ninguno.
        /// </summary>
        internal static bool Preparar(ExternalCommandData datos,
            out UIApplication uiApp, out UIDocument uiDoc, out Autodesk.Revit.DB.Document doc)
        {
            uiApp = datos.Application;
            uiDoc = uiApp.ActiveUIDocument;
            doc = uiDoc?.Document;
            // Both outputs must be non-null for a true result. When the result is false, callers
            // must not use uiDoc or doc.
            if (uiDoc is not null && doc is not null) return true;

            Dialogs.ShowPretty("Evvilin", Lang.Get("Common_NoDocument"), default(MessageIcon?));
            return false;
        }

        /// <summary>
        /// Abre la ventana única y modal de Ranuras y devuelve la elegida, o null si
        /// el usuario la cierra sin elegir.
        /// </summary>
        internal static string? ElegirRanura(UIApplication uiApp, IMemorySlotStore almacen, ModoRanura modo)
        {
            var ventana = new MemoriaRanurasWindow(almacen, modo);
            Utilidades.UtilUi.Own(ventana, uiApp);
            // RanuraElegida is returned only when the dialog closes with true. Any other close
            // gives null, which callers treat as a cancellation.
            return ventana.ShowDialog() == true ? ventana.RanuraElegida : null;
        }
    }
}

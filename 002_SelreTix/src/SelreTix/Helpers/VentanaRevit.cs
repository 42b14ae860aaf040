/*
 * Shows the add-in's windows over Revit's main window and hands the user's picks back to the
 * model: Mostrar opens a window modally, owned by Revit; Preguntar asks a yes/no question;
 * Seleccionar selects elements and Enfocar also brings them into view.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Interop;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace SelreTix.Helpers
{
    public static class VentanaRevit
    {
        /// <summary>Abre la ventana de forma modal con Revit como dueño.</summary>
        public static bool? Mostrar(Window ventana)
        {
            try { new WindowInteropHelper(ventana).Owner = Process.GetCurrentProcess().MainWindowHandle; }
            catch (Exception ex) { Log.Debug("VentanaRevit: sin dueño: " + ex.Message); }
            return ventana.ShowDialog();
        }

        /// <summary>Pregunta sí/no; true solo si el usuario contesta sí.</summary>
        public static bool Preguntar(string titulo, string texto) =>
            MessageBox.Show(texto, titulo, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;

        /// <summary>
        /// Coloca en una transacción lo que haga colocar y devuelve los ids nuevos; si falla o
        /// no se guarda, avisa con el texto que toca y devuelve null.
        /// </summary>
        public static List<ElementId> ColocarEnTransaccion(Document doc, string nombre, Func<List<ElementId>> colocar, string titulo, string fallo, string noGuardado)
        {
            List<ElementId> nuevos;
            using (var t = new Transaction(doc, nombre))
            {
                t.Start();
                try
                {
                    nuevos = colocar();
                }
                catch (Exception ex)
                {
                    t.RollBack();
                    Log.Warn(titulo + ": " + ex.Message);
                    MessageBox.Show(fallo, titulo);
                    return null;
                }
                if (t.Commit() == TransactionStatus.Committed) return nuevos;
            }
            MessageBox.Show(noGuardado, titulo);
            return null;
        }

        public static void Seleccionar(UIApplication uiApp, ICollection<ElementId> ids)
        {
            uiApp.ActiveUIDocument?.Selection.SetElementIds(ids);
        }

        public static void Enfocar(UIApplication uiApp, ICollection<ElementId> ids)
        {
            UIDocument uiDoc = uiApp.ActiveUIDocument;
            if (uiDoc == null || ids.Count == 0) return;
            uiDoc.Selection.SetElementIds(ids);
            uiDoc.ShowElements(ids);
        }
    }
}

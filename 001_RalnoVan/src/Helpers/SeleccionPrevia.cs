/*
 * Turns the user's current selection into references for a command, falling back to an interactive
 * pick. Pedir calls Tomar, which checks each preselected id again against the document and the
 * same ISelectionFilter and wraps each survivor as a whole-element reference. Only if none survive
 * does Pedir ask the user through PickObjects with that filter and prompt.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

namespace RalnoVan.Helpers
{
    /// <summary>
    /// La selección previa de Revit: si el usuario eligió los elementos ANTES de
    /// lanzar el comando, se reusan —cero clics—; si no, se piden.
    ///
    /// <para><c>GetElementIds</c> se lee primero y cada id se revalida contra el
    /// documento y el filtro, así que una referencia que no pasa no se reusa
    /// ciega. Si ninguna pasa, se pide la selección sobre el mismo filtro.</para>
    /// </summary>
    internal static class SeleccionPrevia
    {
        /// <summary>
        /// Devuelve las referencias preelegidas que el filtro acepta, o —si no hay
        /// preelegidas o ninguna pasa— pide la selección limitada por el mismo filtro.
        /// </summary>
        public static IList<Reference> Pedir(UIDocument uidoc, ISelectionFilter filtro, string mensaje)
        {
            var preelegidas = Tomar(uidoc, filtro);
            // If even one preselected id passes, the rest of the preselection is dropped without
            // asking.
            return preelegidas.Count > 0 ? preelegidas : uidoc.Selection.PickObjects(ObjectType.Element, filtro, mensaje);
        }

        static IList<Reference> Tomar(UIDocument uidoc, ISelectionFilter filtro)
        {
            var referencias = new List<Reference>();
            // A missing document or filter yields an empty list.
            if (uidoc?.Document == null || filtro == null) return referencias;

            ICollection<ElementId> ids;
            // If the selection cannot be read, nothing is reused and the interactive pick follows.
            try { ids = uidoc.Selection.GetElementIds(); }
            catch (Exception ex) { Log.Debug("SeleccionPrevia.Tomar: " + ex.GetType().Name + ": " + ex.Message); return referencias; }

            foreach (var id in ids)
            {
                try
                {
                    var e = uidoc.Document.GetElement(id);
                    // Ids that no longer resolve and elements the filter rejects are skipped; only
                    // AllowElement is consulted, never AllowReference.
                    if (e == null || !filtro.AllowElement(e)) continue;

                    // Las preelegidas pasan por elemento entero.
                    referencias.Add(new Reference(e));
                }
                catch (Exception ex) { Log.Debug("SeleccionPrevia.Tomar: " + ex.GetType().Name + ": " + ex.Message); }
            }
            return referencias;
        }
    }
}

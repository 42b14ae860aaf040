/*
 * Shared steps for the joining commands. Preparar gets the document and checks the service,
 * ElegirAmbito decides which elements to process, and Transaccion runs the work in one transaction
 * with progress and a warning count. Informar then shows the non-zero figures and selects the
 * elements left with errors, and Fallar turns an exception into Failed. FiltroUnion and the
 * pre-selection filter both accept only elements for which GeometriaUnion.ClaseDe returns a class.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using RalnoVan.Helpers;
using RalnoVan.Localization;
using RalnoVan.UI.Views;

namespace RalnoVan.Commands.Estructura
{
    /// <summary>Filtro de selección para la unión: solo caen elementos con clase de unión.</summary>
    internal sealed class FiltroUnion : ISelectionFilter
    {
        public bool AllowElement(Element elem) => GeometriaUnion.ClaseDe(elem) != null;
        /// <summary>
        /// References such as faces and edges are never accepted, so only whole elements can be
        /// picked.
        /// </summary>
        public bool AllowReference(Reference reference, XYZ position) => false;
    }

    /// <summary>
    /// El andamiaje de los comandos de la unión: preparación (documento/servicio), selector
    /// de ámbito (selección / vista / todo), transacción con su FailureHandlingOptions y sus
    /// cifras de resumen.
    /// </summary>
    internal static class UnionComando
    {
        /// <summary>El título de los comandos de la unión: la etiqueta del botón, sobre una sola línea.</summary>
        public static string Titulo(string claveBoton) =>
            Lang.Get(claveBoton).Replace("\n", " ");

        /// <summary>
        /// El documento activo y la comprobación de servicio; avisa y devuelve null si el comando
        /// no puede correr.
        /// </summary>
        public static UIDocument? Preparar(ExternalCommandData data, string titulo)
        {
            // A missing document shows a message. An inactive service returns null silently after
            // the portal has had its chance.
            UIDocument? uidoc = data.Application.ActiveUIDocument;
            if (uidoc?.Document == null)
            {
                EvvilinDialog.Show(titulo, Lang.Get("Common_NoDocument"));
                return null;
            }
            if (!App.IsServiceActive)
            {
                App.ShowServicePortal();
                if (!App.IsServiceActive)
                    return null;
            }
            return uidoc;
        }

        /// <summary>
        /// Los elementos que operará el comando: los elegidos antes de abrir (sin diálogo),
        /// o el de ámbito —selección / vista / todo el modelo— según elija el usuario. Null si
        /// canceló o no eligió nada.
        /// </summary>
        public static Ambito? ElegirAmbito(UIDocument uidoc, string titulo, string claveAvisoSeleccion, bool ofrecerJerarquia)
        {
            Document doc = uidoc.Document;
            // Pre-selected elements without a join class are dropped. If any qualify, they are
            // used directly with no dialog; if none do, the question is asked.
            List<Element> seleccion = uidoc.Selection.GetElementIds()
                .Select(id => doc.GetElement(id))
                .Where(e => GeometriaUnion.ClaseDe(e) != null)
                .ToList();
            if (seleccion.Count > 0)
                return new Ambito(seleccion, true);

            // The loop brings back the same question after the hierarchy editor closes.
            while (true)
            {
                var opciones = new List<(string boton, string? detalle)>
                {
                    (Lang.Get("Union_AmbitoElegir"), null),
                    (Lang.Get("Union_AmbitoVista"), uidoc.ActiveView?.Name),
                    (Lang.Get("Union_AmbitoModelo"), null),
                };
                if (ofrecerJerarquia)
                {
                    // The detail shows the first five names of the saved order joined by " > ".
                    // The ellipsis is appended even when there are fewer names.
                    IEnumerable<string> nombres = RalnoVan.Helpers.Union.UnionSettings.Jerarquia().Orden
                        .Take(5).Select(JerarquiaUnionWindow.NombreDe);
                    opciones.Add((Lang.Get("Union_JerarquiaTitulo"),
                        string.Join(" > ", nombres) + " …"));
                }
                int respuesta = OpcionesWindow.Preguntar(titulo, Lang.Get("Union_AmbitoPregunta"), opciones.ToArray());
                // Answers index the options in order: 0 pick, 1 active view, 2 whole model, and 3
                // hierarchy, which exists only when offered. Any other value returns null.
                if (respuesta == 0)
                {
                    IList<Reference> referencias = uidoc.Selection.PickObjects(
                        ObjectType.Element, new FiltroUnion(), Lang.Get(claveAvisoSeleccion));
                    // Null or invalid elements are dropped. An empty result returns null, just as
                    // a cancel does.
                    List<Element> elegidos = referencias
                        .Select(r => doc.GetElement(r.ElementId))
                        .Where(e => e != null && e.IsValidObject)
                        .ToList();
                    return elegidos.Count == 0 ? null : new Ambito(elegidos, true);
                }
                if (respuesta == 1)
                    return new Ambito(GeometriaUnion.Elementos(doc, uidoc.ActiveView), false);
                // Passing a null view asks GeometriaUnion for the whole model instead of a single
                // view.
                if (respuesta == 2)
                    return new Ambito(GeometriaUnion.Elementos(doc, null), false);
                if (respuesta == 3)
                {
                    JerarquiaUnionWindow.Editar();
                    continue;
                }
                return null;
            }
        }

        /// <summary>La transacción de un comando de la unión, con su FailureHandlingOptions, el
        /// informe de avance y el recuento de avisos. <paramref name="trabajo"/>
        /// recibe el recuento y el informe de avances.</summary>
        public static ResultadoUnion Transaccion(
            Document doc,
            string nombre,
            Action<ResultadoUnion, Action<int, int>> trabajo)
        {
            var r = new ResultadoUnion();
            // fallos counts warnings during the commit. Its count is copied into the result
            // afterwards.
            var fallos = new ElevadorDeFallosUnion();
            using (BusyOverlay.Show(Lang.Get("Busy_Working"), ""))
            using (var tx = new Transaction(doc, nombre))
            {
                FailureHandlingOptions fho = tx.GetFailureHandlingOptions();
                fho.SetFailuresPreprocessor(fallos);
                tx.SetFailureHandlingOptions(fho);
                tx.Start();
                // Progress is throttled to twentieths and skipped entirely below 50 items. With n
                // = 200: i = 0 gives 0 (new, shown), i = 19 gives 1 (already shown at i = 10,
                // skipped), i = 20 gives 2 (shown).
                int ultimoTramo = -1;
                trabajo(r, (i, n) =>
                {
                    if (n < 50 || i * 20 / n == ultimoTramo)
                        return;
                    ultimoTramo = i * 20 / n;
                    BusyOverlay.Update(Lang.Get("Busy_Working"), $"{i} / {n}");
                });
                // Commit happens only after trabajo returns. An exception from trabajo skips it
                // and leaves the transaction to its using block.
                tx.Commit();
                r.Avisos = fallos.Avisos;
            }
            return r;
        }

        /// <summary>Las cifras del resumen: las no nulas y, si las hubo, los avisos y los
        /// elementos que quedaron con error — se dejan seleccionados.</summary>
        public static void Informar(UIDocument uidoc, string titulo, ResultadoUnion r, params (string clave, int valor)[] cifras)
        {
            // Counts of zero or below are left out. Each key is a format that takes a single
            // value.
            var lineas = cifras
                .Where(c => c.valor > 0)
                .Select(c => string.Format(Lang.Get(c.clave), c.valor))
                .ToList();
            if (r.Avisos > 0)
                lineas.Add(string.Format(Lang.Get("Union_ResAvisos"), r.Avisos));
            // If selecting the error elements fails, the failure is logged at debug level and the
            // "selected" line is simply omitted.
            if (r.ConError.Count > 0)
            {
                try
                {
                    uidoc.Selection.SetElementIds(r.ConError.ToList());
                    lineas.Add(Lang.Get("Union_ResSeleccionados"));
                }
                catch (Exception ex) { Log.Debug("UnionComando.Informar: " + ex.Message); }
            }
            // With no figures, no warnings and no selected elements, a single "nothing" line is
            // shown.
            if (lineas.Count == 0)
                lineas.Add(Lang.Get("Union_ResNada"));
            EvvilinDialog.Show(titulo, string.Join("\n", lineas));
        }

        /// <summary>
        /// Logs the failure under the command's name, returns the exception text through message,
        /// and gives Failed for the caller's catch block.
        /// </summary>
        public static Result Fallar(string comando, Exception ex, ref string message)
        {
            Log.Error(comando + " failed", ex);
            message = ex.Message;
            return Result.Failed;
        }

        /// <summary>El ámbito elegido: sus elementos (selección, toda la vista o todo el modelo) y
        /// si vino de una selección.</summary>
        internal sealed record Ambito(List<Element> Elementos, bool DeSeleccion);
    }
}

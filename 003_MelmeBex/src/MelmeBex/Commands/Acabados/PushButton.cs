/*
 * Revit command for the finishes feature. Execute shows a busy indicator while OpenFromUiApp does
 * the work, and passes any error text back to Revit as the command message. ElegirHabitaciones
 * lets the user pick rooms through a filter that admits only rooms with positive area, and returns
 * an empty list when the pick is cancelled. The window, handler and external event sit in static
 * fields, so they last beyond one run of the command and are shared by every run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using MelmeBex.Services;
using MelmeBex.UI.Views;
using ContractDocuments;
using Finishes;

namespace MelmeBex.Commands.Acabados
{
    // Wires the Acabados button: lets the user pick the model's rooms and opens the
    // AcabadosWindow.
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    internal partial class PushButton : IExternalCommand
    {
        private static MelmeBex.UI.Views.AcabadosWindow _currentWindow = null;

        /// <summary>
        /// Handler and ModelingEvent expose the static fields read-only, so they can be assigned
        /// only from inside this class.
        /// </summary>
        public static FinishPlanHandler Handler                { get => _handler; }
        private static FinishPlanHandler _handler              = null;

        private static ExternalEvent _externalEvent = null;
        public static ExternalEvent ModelingEvent   { get => _externalEvent; }
        /// <summary>
        /// Title of the document being analysed.
        /// </summary>
        public static string DocumentTitle { get; private set; } = string.Empty;

        /// <summary>Prompts the user to select Rooms and returns the valid ones.</summary>
        public static List<Element> ElegirHabitaciones(UIDocument uiDoc)
        {
            try
            {
                // Pressing Esc throws OperationCanceledException, which returns an empty list; any
                // other exception reaches the caller.
                IList<Reference> picks = uiDoc.Selection.PickObjects(
                    ObjectType.Element, new RoomFilter(),
                    MelmeBex.Localization.Lang.Get("Acabados_SelectRoomsPrompt"));

                // A reference whose element no longer resolves is dropped, and a null pick list
                // becomes an empty list.
                return picks?.Select(r => uiDoc.Document.GetElement(r.ElementId))
                              .Where(e => e != null)
                              .ToList() ?? new List<Element>();
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return new List<Element>(); }
        }

        private class RoomFilter : ISelectionFilter
        {
            /// <summary>
            /// Rooms with zero area, such as unplaced or unenclosed ones, cannot be picked.
            /// </summary>
            public bool AllowElement(Element elem)
                => elem is Room r && r.Area > 0;
            /// <summary>
            /// Sub-element references are refused, so only whole elements that pass AllowElement
            /// can be picked.
            /// </summary>
            public bool AllowReference(Reference reference, XYZ position)
                => false;
        }

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            using (BusyIndicator.Begin2(MelmeBex.Localization.Lang.Get("Busy_Working"), ""))
            {
                Result r = OpenFromUiApp(commandData.Application, out string err);
                // The result is passed on unchanged; only a non-empty error replaces Revit's
                // message, and the busy indicator closes when the using block ends.
                if (!string.IsNullOrEmpty(err)) message = err;
                return r;
            }
        }
    }
}

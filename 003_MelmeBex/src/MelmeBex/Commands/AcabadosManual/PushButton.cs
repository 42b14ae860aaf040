/*
 * Lets the user pick rooms from the open model and, when a loaded link holds rooms, from linked
 * models, then opens one AcabadosManualWindow with what was collected. Room tags are accepted in
 * place of the rooms they belong to. Execute wraps OpenFromUiApp in a busy indicator.
 * OpenFromUiApp reuses the window held in the static _currentWindow while it is loaded, otherwise
 * it calls ElegirHabitaciones and shows a new window. ElegirHabitaciones runs two PickObjects
 * passes, each limited by its own selection filter, and either pass may be ended with Escape. Host
 * rooms are kept as ElementIds, linked rooms as a link instance id plus the room's UniqueId.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using MelmeBex.Localization;
using MelmeBex.Models.AcabadosManual;
using MelmeBex.UI.Views;
using ContractDocuments;
using Diagnostics2;
using Windows = System.Windows;

namespace MelmeBex.Commands.AcabadosManual
{
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class PushButton : IExternalCommand
    {
        /// <summary>
        /// Shared by every run of this command in the session, so only one window from here is
        /// tracked; the window's Closed handler sets it back to null.
        /// </summary>
        private static AcabadosManualWindow _currentWindow;

        /// <summary>
        /// The ref message is overwritten only when OpenFromUiApp returns non-empty text, which
        /// happens only in the failure path.
        /// </summary>
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            using (BusyIndicator.Begin2(Lang.Get("Busy_Working"), ""))
            {
                string msg;
                var result = OpenFromUiApp(commandData.Application, out msg);
                if (!string.IsNullOrEmpty(msg)) message = msg;
                return result;
            }
        }

        public static Result OpenFromUiApp(UIApplication uiApp, out string message)
        {
            message = string.Empty;
            // If the service flag is false, the portal is shown once and the flag checked again;
            // if it is still false, the command cancels before any selection.
            if (!App.IsServiceActive) { App.ShowServicePortal(); if (!App.IsServiceActive) return Result.Cancelled; }

            // A window that is still open is brought forward and restored if minimized, and no new
            // selection is asked for.
            if (_currentWindow != null && _currentWindow.IsLoaded)
            {
                _currentWindow.Activate();
                if (_currentWindow.WindowState == Windows.WindowState.Minimized) _currentWindow.WindowState = Windows.WindowState.Normal;
                return Result.Succeeded;
            }

            try
            {
                var uiDoc = uiApp.ActiveUIDocument;
                if (uiDoc?.Document == null) { Dialogs.ShowPretty("MelmeBex", Lang.Get("Common_NoDocument"), null); return Result.Cancelled; }

                List<ElementId> hostRoomIds;
                List<LinkedRoomRef> linkedRooms;
                // False means neither pass yielded a room, including when the user pressed Escape
                // in both.
                if (!ElegirHabitaciones(uiDoc, out hostRoomIds, out linkedRooms))
                {
                    Dialogs.ShowPretty("Acabados AU", Lang.Get("Acabados_SinSeleccion"), null);
                    return Result.Cancelled;
                }

                var win = new AcabadosManualWindow(uiApp, hostRoomIds, linkedRooms, null);
                _currentWindow = win;
                // Clearing the static field on close lets the next run build a fresh window.
                win.Closed += (s, e) => _currentWindow = null;
                // Show is non-modal, so the command returns while the window stays open.
                win.Show();

                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                // Any exception from selection or window construction is shown, copied into
                // message and returned as Failed.
                Dialogs.ShowPretty("Error - Acabados Manual", ex.Message, null);
                message = ex.Message;
                return Result.Failed;
            }
        }

        /// <summary>
        /// Returns true when at least one host or linked room was collected; both out lists are
        /// always assigned, empty when nothing was picked.
        /// </summary>
        public static bool ElegirHabitaciones(UIDocument uiDoc,
            out List<ElementId> hostRoomIds,
            out List<LinkedRoomRef> linkedRooms)
        {
            var doc = uiDoc.Document;
            hostRoomIds = new List<ElementId>();
            linkedRooms = new List<LinkedRoomRef>();

            try
            {
                // Escape throws OperationCanceledException, which is caught below, so hostRoomIds
                // stays empty and the linked pass still runs.
                IList<Reference> refs = uiDoc.Selection.PickObjects(
                    ObjectType.Element,
                    new HostRoomFilter(),
                    "Selecciona las habitaciones (área o etiqueta) y pulsa Finalizar. " +
                    "Pulsa ESC si solo quieres habitaciones de un modelo vinculado.");

                if (refs != null)
                {
                    foreach (var r in refs)
                    {
                        var el = doc.GetElement(r.ElementId);
                        // A tag is replaced by its room, and Contains keeps one id when both a
                        // room and its tag are picked.
                        if (el is Room room)
                        {
                            if (!hostRoomIds.Contains(room.Id))
                                hostRoomIds.Add(room.Id);
                            continue;
                        }
                        if (el is RoomTag tag && tag.Room != null)
                        {
                            if (!hostRoomIds.Contains(tag.Room.Id))
                                hostRoomIds.Add(tag.Room.Id);
                            continue;
                        }
                    }
                }
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { }

            // Check if any linked model has rooms before asking
            bool hasLinkedRooms = new FilteredElementCollector(doc)
                .OfClass(typeof(RevitLinkInstance))
                .Cast<RevitLinkInstance>()
                .Any(li =>
                {
                    // A link whose document is null (not loaded) or throws counts as having no
                    // rooms, so the question is asked only when some loaded link contains a room
                    // instance.
                    try
                    {
                        var ld = li.GetLinkDocument();
                        return ld != null && new FilteredElementCollector(ld)
                            .OfCategory(BuiltInCategory.OST_Rooms)
                            .WhereElementIsNotElementType().Any();
                    }
                    catch { return false; }
                });

            if (hasLinkedRooms)
            {

            // With 3 host rooms picked, the text states the count and the default is No; with
            // none, the default is Yes.
            var askDlg = new TaskDialog("Acabados AU")
            {
                MainInstruction = "¿Agregar habitaciones de modelos vinculados?",
                MainContent = hostRoomIds.Count > 0
                    ? $"Has seleccionado {hostRoomIds.Count} habitación(es) del modelo host. ¿Quieres añadir también de un vínculo?"
                    : "No hay habitaciones host seleccionadas. ¿Quieres seleccionar de un modelo vinculado?",
                CommonButtons = TaskDialogCommonButtons.Yes | TaskDialogCommonButtons.No,
                DefaultButton = hostRoomIds.Count > 0
                    ? TaskDialogResult.No
                    : TaskDialogResult.Yes
            };

            if (askDlg.Show() == TaskDialogResult.Yes)
            {
                try
                {
                    // LinkedElement picks are checked by LinkedRoomFilter.AllowReference, so only
                    // rooms, or tags of rooms, with positive area inside a link get through.
                    IList<Reference> linkRefs = uiDoc.Selection.PickObjects(
                        ObjectType.LinkedElement,
                        new LinkedRoomFilter(doc),
                        "Selecciona habitaciones (o etiquetas) del modelo vinculado y pulsa Finalizar.");

                    if (linkRefs != null)
                    {
                        foreach (var r in linkRefs)
                        {
                            // Skips references to the link instance itself rather than to an
                            // element inside it.
                            if (r.LinkedElementId == ElementId.InvalidElementId) continue;

                            RevitLinkInstance li = doc.GetElement(r.ElementId) as RevitLinkInstance;
                            Document linkedDoc = li?.GetLinkDocument();
                            if (linkedDoc == null) continue;

                            var linkedEl = linkedDoc.GetElement(r.LinkedElementId);
                            Room linkedRoom = linkedEl as Room;
                            if (linkedRoom == null &&
                                linkedEl is RoomTag linkedTag && linkedTag.Room != null)
                                linkedRoom = linkedTag.Room;
                            if (linkedRoom == null) continue;

                            // The UniqueId identifies the room within its linked document, and
                            // LinkInstanceId identifies which placement of the link it was picked
                            // through.
                            var refLR = new LinkedRoomRef
                            {
                                LinkInstanceId = r.ElementId,
                                LinkedRoomUniqueId = linkedRoom.UniqueId
                            };

                            // Deduplicates on the pair, so a room and its tag in the same link
                            // give one entry, while the same room picked through two link
                            // instances gives two.
                            if (!linkedRooms.Exists(x =>
                                    x.LinkInstanceId == refLR.LinkInstanceId &&
                                    x.LinkedRoomUniqueId == refLR.LinkedRoomUniqueId))
                                linkedRooms.Add(refLR);
                        }
                    }
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException) { }
            }
            } // hasLinkedRooms

            // For example, 0 host and 2 linked rooms returns true; 0 and 0 returns false and the
            // caller cancels.
            return (hostRoomIds.Count + linkedRooms.Count) > 0;
        }

        /// <summary>
        /// Accepts only rooms with Area greater than 0, or tags whose room has such an area; rooms
        /// reporting zero area cannot be picked.
        /// </summary>
        private class HostRoomFilter : ISelectionFilter
        {
            public bool AllowElement(Element e)
            {
                if (e is Room r && r.Area > 0) return true;
                if (e is RoomTag tag && tag.Room != null && tag.Room.Area > 0) return true;
                return false;
            }
            public bool AllowReference(Reference reference, XYZ position) => false;
        }

        private class LinkedRoomFilter : ISelectionFilter
        {
            private readonly Document _hostDoc;

            public LinkedRoomFilter(Document hostDoc)
            {
                _hostDoc = hostDoc;
            }

            /// <summary>
            /// Allowing link instances lets the cursor reach elements inside them; the room check
            /// itself is done in AllowReference.
            /// </summary>
            public bool AllowElement(Element e)
                => e is RevitLinkInstance;

            public bool AllowReference(Reference reference, XYZ position)
            {
                // A null reference, a missing link or document, or any exception rejects the
                // reference instead of interrupting the pick.
                if (reference == null || _hostDoc == null) return false;
                if (reference.LinkedElementId == ElementId.InvalidElementId) return false;

                try
                {
                    RevitLinkInstance li = _hostDoc.GetElement(reference.ElementId) as RevitLinkInstance;
                    Document linkedDoc = li?.GetLinkDocument();
                    Element linkedEl = linkedDoc?.GetElement(reference.LinkedElementId);

                    if (linkedEl is Room r && r.Area > 0) return true;
                    if (linkedEl is RoomTag tag && tag.Room != null && tag.Room.Area > 0) return true;
                    return false;
                }
                catch { return false; }
            }
        }
    }
}

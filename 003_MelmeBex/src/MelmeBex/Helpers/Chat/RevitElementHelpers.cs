/*
 * Runs small Revit API tasks for the chat assistant: it executes a delegate on Revit's main thread
 * through an external event and awaits its result, reads levels, wall types and family symbols,
 * creates walls, levels and plan views, renumbers a parameter, counts instances and converts
 * between Revit's feet-based internal units and metric units. The creation, activation and
 * renumbering methods change the document, so they are meant to run on the main thread inside an
 * open transaction, typically from the delegate passed to ExecuteRevitActionAsync. Result<T>
 * carries either a value or an error message with a code, and it converts to bool through its
 * success flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;

namespace MelmeBex.Helpers.Chat
{
    /// <summary>
    /// Generic result wrapper for Revit operations
    /// </summary>
    public class Result<T>
    {
        public bool IsSuccess { get; private set; }
        public bool IsFailure => !IsSuccess;
        public T Value { get; private set; }
        public string Error { get; private set; }
        public string ErrorCode { get; private set; }
        public Exception Exception { get; private set; }
        /// <summary>
        /// Starts as an empty list so callers can read or add to it without a null check; none of
        /// the factory methods here fill it.
        /// </summary>
        public List<string> ValidationErrors { get; private set; } = new List<string>();

        /// <summary>
        /// The private constructor means instances come only from Success or Failure, so IsSuccess
        /// and the other fields always agree.
        /// </summary>
        private Result() { }

        public static Result<T> Success(T value)
        {
            return new Result<T>
            {
                IsSuccess = true,
                Value = value
            };
        }

        /// <summary>
        /// When no code is given, the code falls back to "ERROR", so ErrorCode is never null on a
        /// failure.
        /// </summary>
        public static Result<T> Failure(string error, string errorCode = null)
        {
            return new Result<T>
            {
                IsSuccess = false,
                Error = error,
                ErrorCode = errorCode ?? "ERROR"
            };
        }

        /// <summary>
        /// exception.Message is read directly, so a null argument throws here instead of producing
        /// a failure result.
        /// </summary>
        public static Result<T> Failure(Exception exception)
        {
            return new Result<T>
            {
                IsSuccess = false,
                Error = exception.Message,
                Exception = exception,
                ErrorCode = "EXCEPTION"
            };
        }

        /// <summary>
        /// A null result converts to false, so `if (result)` is enough to test both null and
        /// failure.
        /// </summary>
        public static implicit operator bool(Result<T> result) => result?.IsSuccess ?? false;
    }

    /// <summary>
    /// Helper para acceder a elementos de Revit de forma segura
    /// </summary>
    public static class RevitElementHelpers
    {
        /// <summary>
        /// Ejecuta una acción de Revit mediante un evento externo y espera el resultado
        /// </summary>
        public static async Task<T> ExecuteRevitActionAsync<T>(
            UIApplication uiApp,
            ExternalEvent externalEvent,
            RevitExternalEventHandler eventHandler,
            Func<UIApplication, T> action)
        {
            // Setup: tell external handler what to do
            eventHandler.RevitAction = (app) =>
            {
                try
                {
                    // Exceptions from the action are caught here and handed to the waiter, so
                    // Execute never sees them and still counts the run as a success; the await
                    // below then rethrows them to the caller.
                    T result = action(app);
                    // Return result to waiting task
                    eventHandler.SetRevitActionResult(result);
                }
                catch (Exception ex)
                {
                    // Signal error
                    eventHandler.SetRevitActionError(ex);
                }
            };

            // The wait starts before the event is raised, so a run that ends at once still finds
            // its completion source, as the handler asks.
            var wait = eventHandler.WaitForRevitActionResult();

            // Raise event (async trigger)
            externalEvent.Raise();

            // Wait for execution to complete and get result
            var result = await wait;
            // A result of another type becomes default(T). For example, a null result with T = int
            // returns 0, and a string result with T = Wall returns null. A timeout in the wait
            // surfaces here as a TimeoutException after the handler's default of 30 seconds.
            return result is T typed ? typed : default;
        }

        /// <summary>
        /// Runs an action that returns nothing through the same external event and waits for it.
        /// </summary>
        public static Task ExecuteRevitActionAsync(
            UIApplication uiApp,
            ExternalEvent externalEvent,
            RevitExternalEventHandler eventHandler,
            Action<UIApplication> action)
            => ExecuteRevitActionAsync<bool>(uiApp, externalEvent, eventHandler, app => { action(app); return true; });

        /// <summary>
        /// Obtiene todos los niveles del documento ordenados por elevación
        /// </summary>
        public static List<Level> GetAllLevels(Document doc)
        {
            try
            {
                // A null document and any collector failure both give an empty list, so callers
                // cannot tell "no levels" from "could not read levels" except through the error
                // log.
                if (doc == null) return new List<Level>();

                // Sorted by elevation in internal units, lowest first; levels that share an
                // elevation keep the collector's order.
                var levels = new FilteredElementCollector(doc)
                    .OfClass(typeof(Level))
                    .Cast<Level>()
                    .OrderBy(l => l.Elevation)
                    .ToList();

                return levels;
            }
            catch (Exception ex)
            {
                // The message and the stack trace are logged as two separate entries.
                Diagnostics2.ErrorLogger.LogException("Chat", "RevitElementHelpers.GetAllLevels", $"? ERROR en GetAllLevels: {ex.Message}", ex);
                Diagnostics2.ErrorLogger.LogException("Chat", "RevitElementHelpers.GetAllLevels", $"Stack: {ex.StackTrace}", ex);
                return new List<Level>();
            }
        }

        /// <summary>
        /// Obtiene el primer FamilySymbol de una categoría
        /// </summary>
        public static FamilySymbol GetFirstFamilySymbol(Document doc, BuiltInCategory category)
        {
            var symbol = new FilteredElementCollector(doc)
                .OfCategory(category)
                .OfClass(typeof(FamilySymbol))
                .Cast<FamilySymbol>()
                .FirstOrDefault();

            // Activating changes the document, so an inactive symbol needs an open transaction; an
            // active symbol or a null result needs none.
            if (symbol != null && !symbol.IsActive)
            {
                symbol.Activate();
            }

            return symbol;
        }

        /// <summary>
        /// Obtiene el primer WallType del documento
        /// </summary>
        public static WallType GetFirstWallType(Document doc)
        {
            return new FilteredElementCollector(doc)
                .OfClass(typeof(WallType))
                .Cast<WallType>()
                .FirstOrDefault();
        }

        /// <summary>
        /// Crea un muro en el documento
        /// </summary>
        public static Wall CreateWall(Document doc, XYZ startPoint, XYZ endPoint, Level level, WallType wallType = null)
        {
            // When no wall type is given, the first one the collector returns is used, whichever
            // it is.
            if (wallType == null)
            {
                wallType = GetFirstWallType(doc);
                if (wallType == null)
                    throw new InvalidOperationException("No hay tipos de muro disponibles");
            }

            var line = Line.CreateBound(startPoint, endPoint);
            // The height of 10.0 and the offset of 0.0 are in internal units (feet). The two false
            // flags mean the wall is not flipped and is not structural.
            return Wall.Create(doc, line, wallType.Id, level.Id, 10.0, 0.0, false, false);
        }

        /// <summary>
        /// Crea un nivel en la elevación especificada
        /// </summary>
        public static Level CreateLevel(Document doc, double elevation, string name)
        {
            var level = Level.Create(doc, elevation);
            // Assigning the name after creation throws if the name is already taken, leaving the
            // new level in the open transaction.
            level.Name = name;
            return level;
        }

        /// <summary>
        /// Crea una vista de planta de piso
        /// </summary>
        public static ViewPlan CreateFloorPlanView(Document doc, Level level, string viewName = null)
        {
            // Takes the first floor-plan view type in the document; GetViewFamilyTypeId returns
            // null when there is none.
            var viewFamilyType = GetViewFamilyTypeId(doc, ViewFamily.FloorPlan);
            var view = ViewPlan.Create(doc, viewFamilyType, level.Id);

            // Without a name, the view keeps the name Revit assigns when it is created. A name
            // already in use throws, and the view is deleted again before the caller sees it.
            if (!string.IsNullOrEmpty(viewName))
            {
                try { view.Name = viewName; }
                catch { doc.Delete(view.Id); throw; }
            }

            return view;
        }

        /// <summary>
        /// Crea una vista de planta de techo
        /// </summary>
        public static ViewPlan CreateCeilingPlanView(Document doc, Level level, string viewName = null)
        {
            // Same as the floor-plan creation, but using the first ceiling-plan view type.
            var viewFamilyType = GetViewFamilyTypeId(doc, ViewFamily.CeilingPlan);
            var view = ViewPlan.Create(doc, viewFamilyType, level.Id);

            if (!string.IsNullOrEmpty(viewName))
            {
                try { view.Name = viewName; }
                catch { doc.Delete(view.Id); throw; }
            }

            return view;
        }

        /// <summary>
        /// Renumera elementos secuencialmente
        /// </summary>
        public static int RenumberElements(IEnumerable<Element> elements, string parameterName, int startNumber = 1, string prefix = "")
        {
            int count = 0;
            // The number advances only after a successful Set, so skipped elements leave no gaps.
            // For example, with start 101, prefix "P-" and elements A (no such parameter), B and
            // C, B gets "P-101", C gets "P-102", and the method returns 2.
            int currentNumber = startNumber;

            foreach (var element in elements)
            {
                var parameter = element.LookupParameter(parameterName);
                // Elements that lack the parameter or have it read-only are skipped silently.
                if (parameter != null && !parameter.IsReadOnly)
                {
                    string newValue = $"{prefix}{currentNumber}";

                    // When Set returns false, the current number is kept for the next element.
                    if (parameter.Set(newValue))
                    {
                        count++;
                        currentNumber++;
                    }
                }
            }

            return count;
        }

        /// <summary>
        /// Obtiene el número de elementos de una categoría específica
        /// </summary>
        public static int CountElements(Document doc, BuiltInCategory category)
        {
            // Counts instances only; type elements of the category are excluded.
            return new FilteredElementCollector(doc)
                .OfCategory(category)
                .WhereElementIsNotElementType()
                .ToElements()
                .Count;
        }

        /// <summary>
        /// Obtiene el área de un room en metros cuadrados
        /// </summary>
        public static double GetRoomAreaInSquareMeters(Room room)
        {
            // El área se almacena en unidades internas (pies cuadrados)
            // Convertir a metros cuadrados
            double areaInFeet = room.Area;
            // For example, 100 square feet converts to about 9.29 square metres.
            return UnitUtils.ConvertFromInternalUnits(areaInFeet, UnitTypeId.SquareMeters);
        }

        /// <summary>
        /// Obtiene el tipo de vista por familia de vista
        /// </summary>
        private static ElementId GetViewFamilyTypeId(Document doc, ViewFamily viewFamily)
        {
            // Returns the first view type of the requested family; the order depends on the
            // collector.
            var viewFamilyType = new FilteredElementCollector(doc)
                .OfClass(typeof(ViewFamilyType))
                .Cast<ViewFamilyType>()
                .FirstOrDefault(vft => vft.ViewFamily == viewFamily);

            // Null when the document has no view type of that family.
            return viewFamilyType?.Id;
        }

        /// <summary>
        /// Convierte pies a metros
        /// </summary>
        public static double FeetToMeters(double feet)
        {
            // Internal length is in feet, so 10.0 gives 3.048.
            return UnitUtils.ConvertFromInternalUnits(feet, UnitTypeId.Meters);
        }

        /// <summary>
        /// Convierte metros a pies
        /// </summary>
        public static double MetersToFeet(double meters)
        {
            // The inverse of FeetToMeters: 3.048 gives 10.0.
            return UnitUtils.ConvertToInternalUnits(meters, UnitTypeId.Meters);
        }

        /// <summary>
        /// Convierte pies cuadrados a metros cuadrados
        /// </summary>
        public static double SquareFeetToSquareMeters(double squareFeet)
        {
            // Same conversion as GetRoomAreaInSquareMeters, for a raw value.
            return UnitUtils.ConvertFromInternalUnits(squareFeet, UnitTypeId.SquareMeters);
        }

        /// <summary>
        /// Helper para pick point con manejo de cancelación
        /// </summary>
        public static XYZ PickPoint(UIDocument uidoc, string message = "Selecciona un punto")
        {
            try
            {
                // Blocks in Revit's point-picking mode until the user picks a point or cancels.
                return uidoc.Selection.PickPoint(message);
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                // Only cancellation is turned into null; any other exception reaches the caller.
                return null; // Usuario canceló
            }
        }
    }
}

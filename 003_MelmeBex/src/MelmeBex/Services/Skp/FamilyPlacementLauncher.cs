/*
 * Queues a placement request for the family file a SketchUp conversion produced, storing it on a
 * shared handler and raising its external event, so the load runs later on Revit's thread. Both
 * static properties are assigned by App before Queue is called.
 */
using Autodesk.Revit.UI;

namespace MelmeBex.Services.Skp
{
    /// <summary>Colocación de una familia rfa en el documento activo, en el hilo de Revit.</summary>
    public static class FamilyPlacementLauncher
    {
        public static FamilyPlacementHandler? Handler { get; set; }
        public static ExternalEvent? Event { get; set; }

        public static void Queue(PlacementRequest request)
        {
            // With no handler or event nothing is placed; the caller hears it through OnError.
            if (Handler is null || Event is null)
            {
                request.OnError?.Invoke(nameof(FamilyPlacementLauncher));
                return;
            }

            Handler.Pending = request;
            Event.Raise();
        }
    }
}

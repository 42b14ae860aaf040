/*
 * Queues a family file for loading into the active model by storing the request on a shared
 * handler and raising its external event, so the load itself runs later on Revit's thread. Both
 * static properties must be assigned before Load is called.
 */
using System;
using Autodesk.Revit.UI;

namespace MelmeBex.Services.Blocks
{
    /// <summary>Lanzamiento de una familia rfa en el documento activo, en el hilo de Revit.</summary>
    public static class BlocksFamilyLauncher
    {
        /// <summary>Handler que realiza la carga dentro del evento externo.</summary>
        public static BlocksFamilyLoaderHandler? Handler { get; set; }

        /// <summary>Evento externo asociado al handler.</summary>
        public static ExternalEvent? Event { get; set; }

        /// <summary>Solicita cargar la familia indicada de forma segura.</summary>
        /// <param name="familyPath">Ruta del archivo rfa a cargar.</param>
        /// <param name="onCompleted">Acción a ejecutar al terminar (éxito o error).</param>
        public static void Load(string familyPath, Action? onCompleted = null, string? category = null)
        {
            // With no handler or event nothing is loaded, but the callback still runs, so a caller
            // waiting on it is not left hanging.
            if (Handler is null || Event is null)
            {
                onCompleted?.Invoke();
                return;
            }

            Handler.PendingFamilyPath = familyPath;
            Handler.PendingCompleted = onCompleted;
            Handler.PendingCategory = category;
            Event.Raise();
        }
    }
}

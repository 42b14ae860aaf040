/*
 * Runs an action on the host's API thread by queueing it through RevitExternalEventHandler2 once
 * that handler exists; otherwise it runs the action at once on the calling thread. A queued action
 * runs later, so its effects are not in place when this returns.
 */
using System;
using Autodesk.Revit.UI;

namespace Addin.BrickPlacement
{
    public static class RevitDispatcher2
    {
        public static void RunOnRevitThread(Action accion)
        {
            // A null action is ignored.
            if (accion == null) return;
            
            if (RevitExternalEventHandler2.IsInitialized)
            {
                RevitExternalEventHandler2.Enqueue(app => accion());
            }
            else
            {
                // Si no hay servicio activo, intenta ejecutar directo 
                // (puede fallar si se llama desde hilo background)
                accion();
            }
        }
    }
}

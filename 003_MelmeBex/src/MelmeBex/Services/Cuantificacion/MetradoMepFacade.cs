/*
 * The entry point SelreTix reaches by reflection (Electrical.Catalog.FacadeBridge) to work with
 * this suite's quantities. AbrirCuantificacion opens the Cuantificación window the way its ribbon
 * button does; a failure is thrown, so the caller gets its text as the warning.
 */
using System;
using Autodesk.Revit.UI;

namespace MelmeBex.Services.Cuantificacion
{
    public static class MetradoMepFacade
    {
        /// <summary>Abre Cuantificación; lanza con el motivo si no se pudo abrir.</summary>
        public static void AbrirCuantificacion(UIApplication app)
        {
            Result r = Commands.Cuantificacion.Command.OpenFromUiApp(app, out string error);
            if (r == Result.Failed) throw new InvalidOperationException(error);
        }
    }
}

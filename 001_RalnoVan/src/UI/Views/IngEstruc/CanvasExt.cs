/*
 * Adds Also, which runs an action on any object and then returns that same object, so setup can be
 * chained inline.
 */
using System;

namespace RalnoVan.UI.Views.IngEstruc
{
    /// <summary>
    /// Extensión de encadenado: aplica una acción al objeto y lo devuelve.
    /// </summary>
    internal static class CanvasExt
    {
        public static T Also<T>(this T obj, Action<T> action)
        {
            action(obj);
            return obj;
        }
    }
}

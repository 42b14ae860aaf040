/*
 * Adds ToLongValue to ElementId. It is a thin wrapper that returns what
 * RevitApiExtensions.ElementIdToLong gives for the id, so callers can write id.ToLongValue().
 */
using Autodesk.Revit.DB;

namespace Core
{
    /// <summary>
    /// Metodos de extension para la Revit API.
    /// </summary>
    internal static class ElementIdExtensions
    {
        /// <summary>
        /// Convierte un <see cref="ElementId"/> a su representacion numerica de 64 bits.
        /// </summary>
        internal static long ToLongValue(this ElementId id)
        {
            return RevitApiExtensions.ElementIdToLong(id);
        }
    }
}

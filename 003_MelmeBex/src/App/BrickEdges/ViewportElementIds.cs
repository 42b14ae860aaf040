/*
 * Holds two lists, created empty once and never replaced, that callers fill with view and viewport
 * ids for a sheet.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace App.BrickEdges
{
    /// <summary>Identificadores de vistas y de ventanas reunidos para una hoja.</summary>
    public sealed class ViewportElementIds
    {
        public List<ElementId> Vistas { get; } = new List<ElementId>();

        public List<ElementId> Ventanas { get; } = new List<ElementId>();
    }
}

/*
 * Pairs a Revit element id with a display name; ToString returns the name, so formatting the
 * object as text shows it.
 */
using App.Text;
using Autodesk.Revit.DB;

namespace Electrical.Catalog
{
    /// <summary>Elemento de Revit con un nombre para mostrar.</summary>
    public sealed class ElementRef
    {
        public ElementId Id { get; set; } = ElementId.InvalidElementId;
        public string Nombre { get; set; } = StringTable.GetString56();
        public override string ToString() => Nombre;
    }
}

/*
 * Wraps a Revit FloorType so list controls show its name; ToString returns Name, read live from
 * the wrapped type, so a null type throws.
 */
using Autodesk.Revit.DB;

namespace MelmeBex.UI.Views
{
    /// <summary>
    /// Envoltorio de un tipo de losa para mostrarlo por su nombre en listas.
    /// </summary>
    public class FloorTypeWrapper
    {
        public FloorType FloorType { get; }

        public string Name => FloorType.Name;

        public FloorTypeWrapper(FloorType floorType)
        {
            FloorType = floorType;
        }

        public override string ToString() => Name;
    }
}

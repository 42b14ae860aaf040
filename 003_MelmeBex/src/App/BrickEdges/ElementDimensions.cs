/*
 * Mutable record pairing a label and Revit type id with three metre-based sizes.
 */
namespace App.BrickEdges
{
    /// <summary>
    /// Descriptor for a single entry: display label, Revit type id and dimensions in metres.
    /// </summary>
    public sealed class ElementDimensions

    {
        public string Display { get; set; } = App.Resources.StringTable.DecodedString195();

        /// <summary>
        /// Starts as InvalidElementId, so an entry never given a type refers to no Revit element
        /// type.
        /// </summary>
        public Autodesk.Revit.DB.ElementId TypeId { get; set; } = Autodesk.Revit.DB.ElementId.InvalidElementId;

        public double LengthM { get; set; }
        public double WidthM  { get; set; }
        public double HeightM { get; set; }

        /// <summary>
        /// Returns Display, which starts from a resource string but can be set to null.
        /// </summary>
        public override string ToString() => Display;
    }
}

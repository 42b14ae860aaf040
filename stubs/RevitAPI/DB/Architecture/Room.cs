// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB.Architecture
{
    public class Room : SpatialElement
    {
        public double UnboundedHeight { get; set; }
        /// <summary>Stand-in: inside when the point lies in the room's box (the host tests its boundary).</summary>
        public bool IsPointInRoom(XYZ point) => BoundingBox != null && point.X >= BoundingBox.Min.X && point.X <= BoundingBox.Max.X && point.Y >= BoundingBox.Min.Y && point.Y <= BoundingBox.Max.Y && point.Z >= BoundingBox.Min.Z && point.Z <= BoundingBox.Max.Z;
    }
}

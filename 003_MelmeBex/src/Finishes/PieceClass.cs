/*
 * Written from its callers (PieceCollector, ElementBounds, RoomFinishBuilder): the structural
 * class of a piece near a room, read from its category.
 */
namespace Finishes
{
    public enum PieceClass
    {
        Muro,
        Columna,
        Viga,
        Losa
    }
}

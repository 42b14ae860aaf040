/*
 * Which elevation tiles DemTiles loads: Copernicus GLO-30 (falls back to SRTM where Copernicus has
 * no tile) or SRTM 1" alone.
 */
namespace Budgeting;

public enum PointSourceMode
{
    Copernicus,
    Srtm
}

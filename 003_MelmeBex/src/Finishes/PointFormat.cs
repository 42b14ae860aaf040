/*
 * Column order of a survey point file (point id P, northing N, easting E, elevation Z, description D); Auto detects it.
 */
namespace Finishes
{
    public enum PointFormat
    {
        Auto,
        NEZ,
        ENZ,
        PNEZD,
        PENZD
    }
}

/*
 * Where an imported terrain surface came from: the phone/device survey, the satellite elevation
 * tiles or a field survey file. ProjectStorage stores the name on the terrain element and reads it
 * back with Enum.TryParse, so the member names are what the stored text holds.
 */
namespace Budgeting
{
    public enum SurfaceSource
    {
        Dispositivo,
        Satelite,
        Campo
    }
}

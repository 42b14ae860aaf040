/*
 * The soil kinds an earthwork run is set up for. SoilParameters.CreateForSoil gives each its slopes,
 * vertical depth and bulking; Personalizado keeps the values the user typed.
 */
namespace ViewTemplateDefaults
{
    public enum SoilType
    {
        Roca,
        ArcillaDura,
        SueloCohesivo,
        GravaArenosa,
        ArenaSuelta,
        Personalizado
    }
}

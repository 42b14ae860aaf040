/*
 * Five option sets, each numbered from 0 with its first member, so BuildingUse defaults to Comun.
 * SoilType members match their numbers, with S0 as 0 and S3 as 3.
 */
namespace RalnoVan.Services.IngEstruc
{
    public enum BuildingUse
    {
        Comun,
        Importante,
        Esencial,
    }

    public enum ColorMap
    {
        Jet,
        CoolWarm,
        Grayscale,
    }

    public enum MaterialPredominante
    {
        ConcretoArmado,
        Acero,
        Albanileria,
        Madera,
    }

    public enum SoilType
    {
        S0,
        S1,
        S2,
        S3,
    }

    public enum StructuralSystem
    {
        Porticos,
        Dual,
        Muros,
    }
}

/*
 * Why an element (or a material, or a SketchUp object) was left out of the live link.
 */
namespace Budgeting
{
    public enum SkipReason
    {
        SinGeometria,
        FalloLectura,
        PanelVacio,
        AceroDesactivado,
        IncluidoEnOtro,
        MuroCortina,
        Demolido,
        TexturaNoEncontrada,
        FalloEnRevit,
        FalloEnSketchup
    }
}

/*
 * The skirting profiles a finish run can draw; EditarZocalo.Zocalos lists them in display order.
 * Capa is the plain layer of the chosen wall type; the others are solid profiles.
 */
namespace Finishes
{
    public enum SkirtingDesign
    {
        Capa,
        Recto,
        Bisel,
        Sombra,
        DobleLinea,
        Escalonado,
        Clasico,
        MediaCana,
        Colonial,
        ConContrazocalo,
        Plano
    }
}

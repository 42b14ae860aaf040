/*
 * The ceiling molding profiles a finish run can draw; EditarZocalo.Molduras lists them in display
 * order.
 */
namespace Finishes
{
    public enum MoldingDesign
    {
        Concava,
        Minimalista,
        Escalonada,
        Bisel,
        Transicional,
        Clasica,
        Colonial,
        Neoclasica,
        Barroca,
        Plano
    }
}

/*
 * Options for timber formwork design: the governing check, sill and bracing choices, element
 * modules, concrete mix class, corner type and the kind of pour.
 */
namespace MelmeBex.Models.Encofra.Diseno
{
    public enum CriterioGobierna
    {
        Flexion = 0,
        Corte = 1,
        Deflexion = 2,
    }

    public enum MaterialSolera
    {
        Simple = 0,
        Doble = 1,
    }

    public enum ModoArriostre
    {
        SoloEstacas = 0,
        Alternas = 1,
        Todas = 2,
    }

    /// <summary>
    /// Order differs from ElementoEncofrado and ModuloMetal: Losa is 4 here but 3 in both of those,
    /// so map by name.
    /// </summary>
    public enum ModuloEncofrado
    {
        Columna = 0,
        Viga = 1,
        VigaCimentacion = 2,
        Sobrecimiento = 3,
        Losa = 4,
        Muro = 5,
        Escalera = 6,
        Rampa = 7,
        Zapata = 8,
    }

    public enum QuimicaConcreto
    {
        TipoIaIIISinRetardante = 0,
        ConRetardanteOMezclaLigera = 1,
        MezclaPesadaOConRetardante = 2,
    }

    public enum TipoEsquina
    {
        Libre = 0,
        Convexa = 1,
        Entrante = 2,
    }

    public enum TipoFormaVaciado
    {
        Columna = 0,
        Muro = 1,
    }
}

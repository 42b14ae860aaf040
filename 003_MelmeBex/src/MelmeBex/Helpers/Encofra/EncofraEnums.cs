/*
 * Kinds of concrete element that timber formwork covers and the pieces a formwork takeoff counts.
 */
namespace MelmeBex.Helpers.Encofra
{
    /// <summary>
    /// Numbering differs from ModuloEncofrado: Losa is 3 here but 4 there, and Zapata 6 against 8,
    /// so convert between them by name, not by casting.
    /// </summary>
    public enum ElementoEncofrado
    {
        Columna = 0,
        Viga = 1,
        VigaCimentacion = 2,
        Losa = 3,
        Muro = 4,
        Sobrecimiento = 5,
        Zapata = 6,
        Escalera = 7,
        Rampa = 8,
    }

    /// <summary>
    /// Zero is Tablon, which an unset piece reads as.
    /// </summary>
    public enum PiezaEncofrado
    {
        Tablon = 0,
        Friso = 1,
        Ladrillo = 2,
        Barrote = 3,
        Solera = 4,
        Waler = 5,
        Cabezal = 6,
        Parante = 7,
        Barba = 8,
        Puntal = 9,
        PieDerecho = 10,
        Estaca = 11,
        Tornapunta = 12,
        Arriostre = 13,
        Cruzeta = 14,
        Cuna = 15,
        Placa = 16,
        Perno = 17,
        Tirante = 18,
        Arandela = 19,
        Cono = 20,
        Union = 21,
        Waterstop = 22,
        Dren = 23,
        Clavo = 24,
        Esparrago = 25,
        Alambre = 26,
    }
}

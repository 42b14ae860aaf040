/*
 * Options for metal formwork: panel colour and family, element module, piece kinds, and whether
 * the system is modular or full-panel.
 */
namespace MelmeBex.Models.EncofraMetal
{
    public enum ColorPanel
    {
        Azul = 0,
        Rojo = 1,
        Amarillo = 2,
        Naranja = 3,
        Gris = 4,
    }

    public enum FamiliaPanel
    {
        Ligero = 0,
        Panelon = 1,
        Aluminio = 2,
        Manuportable = 3,
    }

    /// <summary>
    /// Zapata is 0 here but 8 in ModuloEncofrado, and Losa is 3 against 4, so convert by name
    /// rather than by integer cast.
    /// </summary>
    public enum ModuloMetal
    {
        Zapata = 0,
        Columna = 1,
        Viga = 2,
        Losa = 3,
        Muro = 4,
        Escalera = 5,
        Rampa = 6,
        VigaCimentacion = 7,
        Sobrecimiento = 8,
    }

    /// <summary>
    /// Zero is Panel, the value an unset piece holds.
    /// </summary>
    public enum PiezaMetal
    {
        Panel = 0,
        Compensador = 1,
        PanelAMedida = 2,
        EsquinaInterior = 3,
        EsquinaExterior = 4,
        Bandeja = 5,
        Mesa = 6,
        Tabica = 7,
        Costado = 8,
        Fuste = 9,
        Mordaza = 10,
        Cuna = 11,
        Barra = 12,
        Tubo = 13,
        Cono = 14,
        Tuerca = 15,
        Correa = 16,
        Yugo = 17,
        Aplomador = 18,
        Puntal = 19,
        Cabezal = 20,
        Portasopanda = 21,
        Sopanda = 22,
        Escuadra = 23,
        Estaca = 24,
        Separador = 25,
        Zanca = 26,
        Brida = 27,
        Perno = 28,
    }

    /// <summary>
    /// Modular is zero, the default.
    /// </summary>
    public enum SistemaMetal
    {
        Modular = 0,
        PanelCompleto = 1,
    }
}

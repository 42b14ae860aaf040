/*
 * Finish or material variants for metal formwork pieces; an unset value reads as Chapa, zero.
 */
namespace MelmeBex.Helpers.EncofraMetal
{
    public enum AcabadoMetal
    {
        Chapa = 0,
        Pintura = 1,
        Aluminio = 2,
        Galvanizado = 3,
        Barra = 4,
        Fundicion = 5,
        Pvc = 6,
        Puntal = 7,
        Riel = 8,
        Bronce = 9,
    }
}

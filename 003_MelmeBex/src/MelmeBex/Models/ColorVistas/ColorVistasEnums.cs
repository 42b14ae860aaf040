/*
 * Which graphic layer a colour applies to and which view tab is open, for view styling.
 */
namespace MelmeBex.Models.ColorVistas
{
    public enum CapaGrafica
    {
        Solido = 0,
        Superficie = 1,
        Lineas = 2,
        Filtro = 3,
        Anotaciones = 4,
    }

    public enum PestanaVista
    {
        Modelo = 0,
        Anotacion = 1,
        Analitico = 2,
        Importadas = 3,
        Filtros = 4,
    }
}

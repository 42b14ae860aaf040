/*
 * Specialty a view template belongs to. The values are the host's view discipline numbers: callers cast
 * them to int and store them in (and compare them with) the view's discipline parameter.
 */
namespace ContractDocuments
{
    public enum Discipline2
    {
        Arquitectura = 1,
        Estructuras = 2,
        Electricas = 8,
        Sanitarias = 16,
        Mecanicas = 4
    }
}

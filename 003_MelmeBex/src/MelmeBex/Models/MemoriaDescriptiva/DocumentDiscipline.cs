/*
 * Disciplines that a section of a descriptive report can belong to. Estructuras is first, so it is
 * the default value.
 */
namespace MelmeBex.Models.MemoriaDescriptiva
{
    /// <summary>
    /// Discipline / specialty associated to a memoria descriptiva section.
    /// </summary>
    public enum DocumentDiscipline
    {
        Estructuras,
        Arquitectura,
        Instalaciones_Electricas,
        Instalaciones_Sanitarias,
        Instalaciones_Mecanicas,
        Coordinacion
    }
}

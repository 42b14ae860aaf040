/*
 * Enums for 4D scheduling: the precedence link type, activity status, activity type, resource
 * type, and how future elements are shown in the 3D viewer.
 */
namespace MelmeBex.Models.Planning4D
{
    /// <summary>
    /// Tipo de vinculo de precedencia entre actividades.
    /// FS: Finish-to-Start (el mas comun)
    /// SS: Start-to-Start
    /// FF: Finish-to-Finish
    /// SF: Start-to-Finish
    /// </summary>
    public enum DependencyType
    {
        FS,
        SS,
        FF,
        SF
    }

    /// <summary>
    /// Estado actual de una actividad en el cronograma.
    /// </summary>
    public enum ActivityStatus
    {
        /// <summary>
        /// NotStarted is the zero member, so an activity status defaults to it.
        /// </summary>
        NotStarted,
        InProgress,
        Completed,
        Delayed,
        Critical
    }

    /// <summary>
    /// Tipo de actividad para clasificacion.
    /// </summary>
    public enum ActivityType
    {
        Construction,
        Demolition,
        TemporaryWork,
        Milestone,
        Summary,
        Procurement,
        Inspection
    }

    /// <summary>
    /// Tipo de recurso asignado a una actividad.
    /// </summary>
    public enum ResourceType
    {
        /// <summary>
        /// Worker, Equipment and Material are the only resource types.
        /// </summary>
        Worker,
        Equipment,
        Material
    }

    /// <summary>
    /// Modo de representacion de elementos futuros en el visor 3D.
    /// </summary>
    public enum FutureElementMode
    {
        /// <summary>
        /// Hide is the zero member and so the default value.
        /// </summary>
        Hide,
        Ghost
    }
}

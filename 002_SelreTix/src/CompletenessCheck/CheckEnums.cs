/*
 * Enumerations whose members the files of this namespace use by name.
 */
namespace CompletenessCheck
{
    public enum ScopeKind { Modelo, VistaActiva, Seleccion, TodoModelo }

    /// <summary>
    /// Detect sorts clashes by this declaration order, so Critico comes first; reordering the
    /// members changes the ranking.
    /// </summary>
    public enum Prioridad { Critico, Alto, Medio, Bajo }

    public enum ObstacleVerdict { Libre, Enposicion, Bloqueado }

    public enum SizingMethod { UnidadesDescarga, Pdu, CaudalEuropeo }

    /// <summary>
    /// Cumple, as the first member, is the verdict of a new CableCheck until Evaluate sets one.
    /// </summary>
    public enum Veredicto { Cumple, AlLimite, Excede, SinDatos }

    public enum Verdict { Correcto, Suficiente, Justo, Ajustado, Insuficiente, SinAparatos }

    public enum AirVerdict { Equilibrado, EnPresion, EnDepresion, SinAire }

    public enum IssueSeverity { Aviso, Error, Info }
}

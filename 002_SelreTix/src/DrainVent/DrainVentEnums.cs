/*
 * Enumerations whose members the files of this namespace use by name.
 */
namespace DrainVent
{
    public enum MoveKey { Adelante, Atras, Izquierda, Derecha }

    public enum JoinClass { YaUnidos, Fusionar, Reduccion, NoResoluble }

    public enum OpeningCategory { Ninguna, Puerta, Ventana, PanelMuroCortina }

    /// <summary>
    /// Ninguno comes first, so it has value 0 and is what an unset FailReason field holds.
    /// </summary>
    public enum FailReason { Ninguno, NoParalelo, VecinoLejos, CalibreNoComparable, SinGeometria }

    /// <summary>
    /// Members count up from 0 in order, so YaVentilado is 0 and NoResoluble is 4.
    /// </summary>
    public enum VentStatus { YaVentilado, ConectaAStack, VenteoPropio, DescargaIndirecta, NoResoluble }

    /// <summary>
    /// Ninguno is 0, the default of any unset ReasonCode.
    /// </summary>
    public enum ReasonCode { Ninguno, SinDiametro, SinRecorrido }

    public enum MoveResult { Nada, Rumbo, Vertical, Volteo }

    public enum JoinSide { Referencia, Movil }
}

/*
 * Classifications for quantity takeoff: column alignment, fire hazard class, discipline, measured
 * magnitude, filter operators, parameter data types and MEP piping systems.
 */
namespace MelmeBex.Models.Cuantificacion
{
    public enum AlineacionTipo
    {
        Izquierda = 0,
        Centro = 1,
        Derecha = 2,
    }

    /// <summary>
    /// NoDeterminada is zero, so an unset hazard class reads as undetermined.
    /// </summary>
    public enum ClaseRiesgo
    {
        NoDeterminada = 0,
        Ligero = 1,
        Ordinario = 2,
    }

    public enum DisciplinaType
    {
        Arquitectura = 0,
        Estructura = 1,
        Mecanica = 2,
        Sanitarias = 3,
        Electricas = 4,
        Comunicaciones = 5,
        ContraIncendio = 6,
        Paisajismo = 7,
    }

    /// <summary>
    /// Ninguna at zero marks a value with no magnitude.
    /// </summary>
    public enum MagnitudTipo
    {
        Ninguna = 0,
        Conteo = 1,
        Longitud = 2,
        Area = 3,
        Volumen = 4,
        Angulo = 5,
        Masa = 6,
        Menor = 7,
        Recuento = 8,
    }

    public enum OperadorFiltro
    {
        Igual = 0,
        Distinto = 1,
        EmpiezaCon = 2,
        NoEmpiezaCon = 3,
        TieneValor = 4,
        SinValor = 5,
    }

    /// <summary>
    /// Values run 0 to 24; a parameter type stored as an integer outside that range casts without
    /// error but matches no name.
    /// </summary>
    public enum ParametroType
    {
        Texto = 0,
        TextoMultilinea = 1,
        Entero = 2,
        Decimal = 3,
        Porcentaje = 4,
        Longitud = 5,
        Area = 6,
        Volumen = 7,
        Angulo = 8,
        Pendiente = 9,
        Masa = 10,
        FuerzaLineal = 11,
        Caudal = 12,
        Presion = 13,
        Temperatura = 14,
        Potencia = 15,
        Voltaje = 16,
        Corriente = 17,
        ElementId = 18,
        Material = 19,
        Nivel = 20,
        SiNo = 21,
        Fecha = 22,
        Url = 23,
        Imagen = 24,
    }

    /// <summary>
    /// NoDeterminado is zero, the value of a system not yet identified.
    /// </summary>
    public enum SistemaMep
    {
        NoDeterminado = 0,
        AguaFria = 1,
        AguaCaliente = 2,
        Desague = 3,
        Ventilacion = 4,
        ContraIncendio = 5,
        Pluvial = 6,
    }
}

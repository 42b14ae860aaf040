/*
 * Vocabulary for an automatic furniture layout: which layer a piece occupies, what kind of piece
 * it is, where it prefers to sit, which placement rule applies and what kind of room it is.
 */
using System;

namespace MelmeBex.Syneno.Motor
{
    /// <summary>
    /// Zero, Normal, is what an unset field of this type holds.
    /// </summary>
    public enum Capa
    {
        Normal = 0,
        Suelo = 1,
        Encima = 2,
        Pared = 3,
    }

    /// <summary>
    /// Reserva holds zero, so a default or unset piece reads as Reserva rather than as a real
    /// furniture kind.
    /// </summary>
    public enum Forma
    {
        Reserva = 0,
        Cama = 1,
        Velador = 2,
        LamparaMesa = 3,
        Ropero = 4,
        Comoda = 5,
        Banca = 6,
        Escritorio = 7,
        SillaOficina = 8,
        Sillon = 9,
        Sofa = 10,
        MesaCentro = 11,
        MesaLateral = 12,
        MuebleTv = 13,
        LamparaPie = 14,
        Estante = 15,
        Planta = 16,
        Alfombra = 17,
        MesaComedor = 18,
        Silla = 19,
        Aparador = 20,
        Refrigerador = 21,
        MuebleBajo = 22,
        ModuloLavadero = 23,
        ModuloCocina = 24,
        Alacena = 25,
        Isla = 26,
        Taburete = 27,
        Inodoro = 28,
        Lavatorio = 29,
        MuebleLavatorio = 30,
        Espejo = 31,
        Ducha = 32,
        Tina = 33,
        Lavadora = 34,
        LavaderoRopa = 35,
        Consola = 36,
        Archivador = 37,
        Tumbona = 38,
        BancoTrabajo = 39,
        EstanteMetalico = 40,
    }

    /// <summary>
    /// Each preference is its own power of two so several combine with |; Esquina | LejosPuerta is
    /// 9. Ninguna is zero, and HasFlag(Ninguna) is true for any value.
    /// </summary>
    [Flags]
    public enum Pref
    {
        Ninguna = 0,
        Esquina = 1,
        Centrado = 2,
        MuroLargo = 4,
        LejosPuerta = 8,
        VerPuerta = 16,
        CercaVentana = 32,
        EvitaVentana = 64,
        CercaPuerta = 128,
    }

    public enum Regla
    {
        Muro = 0,
        MuroInverso = 1,
        Esquina = 2,
        Libre = 3,
        Costados = 4,
        Encima = 5,
        Frente = 6,
        Atras = 7,
        Alrededor = 8,
        Opuesto = 9,
        LateralMesa = 10,
        Junto = 11,
        Bajo = 12,
        LineaCocina = 13,
    }

    /// <summary>
    /// SinClasificar is zero, the value of a room type nobody has set.
    /// </summary>
    public enum TipoAmbiente
    {
        SinClasificar = 0,
        Dormitorio = 1,
        DormitorioPrincipal = 2,
        Sala = 3,
        Comedor = 4,
        SalaComedor = 5,
        Cocina = 6,
        CocinaComedor = 7,
        Bano = 8,
        Oficina = 9,
        Vestidor = 10,
        Hall = 11,
        Lavanderia = 12,
        Terraza = 13,
        Cochera = 14,
        Deposito = 15,
    }
}

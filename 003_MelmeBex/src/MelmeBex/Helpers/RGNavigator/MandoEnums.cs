/*
 * Gamepad buttons and axes for model navigation, and whether the camera walks or flies.
 */
namespace MelmeBex.Helpers.RGNavigator
{
    /// <summary>
    /// Ninguno is zero in both button and axis, so an unassigned input maps to nothing.
    /// </summary>
    public enum BotonMando
    {
        Ninguno = 0,
        A = 1,
        B = 2,
        X = 3,
        Y = 4,
        LB = 5,
        RB = 6,
        L3 = 7,
        R3 = 8,
        Start = 9,
        Back = 10,
    }

    public enum EjeMando
    {
        Ninguno = 0,
        StickIzquierdoX = 1,
        StickIzquierdoY = 2,
        StickDerechoX = 3,
        StickDerechoY = 4,
        Gatillos = 5,
    }

    public enum ModoNavegacion
    {
        Caminar = 0,
        Volar = 1,
    }
}

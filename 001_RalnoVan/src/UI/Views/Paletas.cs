/*
 * Colours for the Colorizador rows: Vivos and Suaves cycle through fixed lists, Degradado runs
 * from blue through green to red across the number of groups.
 */
using System;

namespace RalnoVan.UI.Views;

/// <summary>Colores por posición dentro de una gama.</summary>
public static class Paletas
{
    private static readonly (byte, byte, byte)[] Vivos =
    {
        (230, 25, 75), (60, 180, 75), (0, 130, 200), (245, 130, 48), (145, 30, 180),
        (70, 240, 240), (240, 50, 230), (210, 245, 60), (0, 128, 128), (170, 110, 40)
    };

    private static readonly (byte, byte, byte)[] Suaves =
    {
        (251, 180, 174), (179, 205, 227), (204, 235, 197), (222, 203, 228), (254, 217, 166),
        (255, 255, 204), (229, 216, 189), (253, 218, 236), (204, 204, 204), (179, 226, 205)
    };

    /// <summary>Color de la posición indice de total grupos.</summary>
    public static (byte, byte, byte) ColorDe(PaletaColores paleta, int indice, int total)
    {
        switch (paleta)
        {
            case PaletaColores.Suaves: return Suaves[indice % Suaves.Length];
            case PaletaColores.Degradado:
                // 0 es azul, 0.5 verde y 1 rojo.
                double t = total <= 1 ? 0 : (double)indice / (total - 1);
                return t < 0.5
                    ? ((byte)0, (byte)Math.Round(510 * t), (byte)Math.Round(255 * (1 - 2 * t)))
                    : ((byte)Math.Round(255 * (2 * t - 1)), (byte)Math.Round(255 * (2 - 2 * t)), (byte)0);
            default: return Vivos[indice % Vivos.Length];
        }
    }

    public static string Numero(int n) => Heuristico.Formato.Numero(n);
}

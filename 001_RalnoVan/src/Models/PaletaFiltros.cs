/*
 * Colours given to filters in the order they are applied: a fill colour and a darker line colour
 * per index, repeating after the last entry.
 */
namespace RalnoVan.Models
{
    internal static class PaletaFiltros
    {
        private static readonly (byte R, byte G, byte B)[] Colores =
        {
            (230, 25, 75), (60, 180, 75), (255, 225, 25), (0, 130, 200), (245, 130, 48),
            (145, 30, 180), (70, 240, 240), (240, 50, 230), (210, 245, 60), (250, 190, 212),
            (0, 128, 128), (220, 190, 255), (170, 110, 40), (255, 250, 200), (128, 0, 0),
            (170, 255, 195), (128, 128, 0), (255, 215, 180), (0, 0, 128), (128, 128, 128),
        };

        public static (byte R, byte G, byte B) Color(int i)
        {
            int n = Colores.Length;
            return Colores[((i % n) + n) % n];
        }

        /// <summary>The fill colour at 60 % brightness.</summary>
        public static (byte R, byte G, byte B) Linea(int i)
        {
            var c = Color(i);
            return ((byte)(c.R * 3 / 5), (byte)(c.G * 3 / 5), (byte)(c.B * 3 / 5));
        }
    }
}

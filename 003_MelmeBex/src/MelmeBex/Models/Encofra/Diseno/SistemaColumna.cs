/*
 * Column formwork settings: sheathing section, its timber grade, and a deflection ratio defaulting
 * to 360.
 */
namespace MelmeBex.Models.Encofra.Diseno
{
    public sealed class SistemaColumna
    {
        public SeccionRectangular Forro { get; set; } = new SeccionRectangular(1.0, 0.019);

        public MaderaEstructural MaterialForro { get; set; } = MaderaEstructural.GrupoC;

        public double RelacionDeflexion { get; set; } = 360.0;
    }
}

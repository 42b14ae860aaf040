namespace MelmeBex.Services.Blocks
{
    /// <summary>
    /// Ventana/panel que puede reescalarse en caliente mediante un factor relativo de escala.
    /// </summary>
    public interface IBlocksZoomable
    {
        /// <summary>Aplica un factor relativo de escala visual sin reordenar la interfaz.</summary>
        void ApplyLayoutScale(double scale);
    }
}

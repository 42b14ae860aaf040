namespace MelmeBex.UI.Views
{
    /// <summary>
    /// Modo de trabajo de la ranura: Guardar, Añadir o Leer.
    /// </summary>
    public enum ModoRanura { Guardar, Anadir, Leer }
}

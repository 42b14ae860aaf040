/*
 * Click of the undo button: deletes the last batch of the active placement session through
 * ColocacionDeAcero.Deshacer, then refreshes the button for the batch before it.
 */
namespace RalnoVan.UI.Controls
{
    public sealed partial class BotonDeshacerColocacion
    {
        private void Deshacer()
        {
            var ses = Helpers.ColocacionDeAcero.Actual;
            if (ses == null) return;
            Helpers.ColocacionDeAcero.Deshacer(ses.Documento, ses.Grupo);
            Actualizar();
        }
    }
}

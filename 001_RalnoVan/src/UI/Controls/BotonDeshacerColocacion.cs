/*
 * Undo button for the active steel-placement session: it shows the session's last placed batch and
 * reverts it on click. When loaded, Actualizar reads the session from ColocacionDeAcero.Actual.
 * With no session the button collapses. Otherwise it looks up the last batch for the session's
 * document and group, and enables itself only when a batch exists. Click runs Deshacer.
 */
using System.Windows;

namespace RalnoVan.UI.Controls
{
    /// <summary>
    /// Botón contextual "Deshacer colocación": revierte el último lote colocado
    /// en la sesión activa de <see cref="Helpers.ColocacionDeAcero"/>. Sin sesión
    /// activa no aparece.
    /// </summary>
    public sealed partial class BotonDeshacerColocacion : System.Windows.Controls.Button
    {
        public BotonDeshacerColocacion()
        {
            SetResourceReference(StyleProperty, "SecondaryButton");
            var icono = new System.Windows.Shapes.Path();
            icono.SetResourceReference(System.Windows.Shapes.Path.DataProperty, "IconoDeshacer");
            icono.SetResourceReference(StyleProperty, "IconoTrazo");
            Content = icono;
            // Keeps the tooltip showing while the button is disabled, so the no-batch message
            // still reaches the user.
            System.Windows.Controls.ToolTipService.SetShowOnDisabled(this, true);
            Loaded += (_, __) => Actualizar();
            Click += (_, __) => Deshacer();
        }

        private void Actualizar()
        {
            var ses = Helpers.ColocacionDeAcero.Actual;
            if (ses == null) { Visibility = Visibility.Collapsed; return; }
            Visibility = Visibility.Visible;
            var ultima = Helpers.ColocacionDeAcero.Ultima(ses.Documento, ses.Grupo);
            IsEnabled = ultima != null;
            // The tip text is filled with the batch's bar count, its piece count and its time as
            // HH:mm.
            ToolTip = ultima == null
                ? Localization.Lang.Get("Acero_Deshacer_Sin")
                : string.Format(Localization.Lang.Get("Acero_Deshacer_Tip"), ultima.Barras.Count, ultima.Piezas, ultima.Hora.ToString("HH:mm"));
        }
    }
}

using MelmeBex.Helpers.Cuantificacion;
using System.Windows;

namespace MelmeBex.UI.Views
{
    /// <summary>
    /// Ventana de Cuantificacion: muestra el MainViewModel que arma Commands.Cuantificacion.Command.
    /// </summary>
    public partial class CuantificacionWindow : Window
    {
        public CuantificacionWindow(MainViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
        }

        /// <summary>Muestra u oculta el aviso de que la vista activa es de otro modelo.</summary>
        public void MarcarDocumentoDistinto(bool distinto)
        {
            AvisoDocumento.Visibility = distinto ? Visibility.Visible : Visibility.Collapsed;
        }
    }
}

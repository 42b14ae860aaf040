/*
 * Holds one formwork row for WPF binding. Only NumeroUsos and AreaNeta raise PropertyChanged, so
 * changes to the other properties after binding are not pushed to the view.
 */
using System.ComponentModel;

namespace MelmeBex.UI.Views
{
    /// <summary>
    /// DTO para items de encofrado. Propiedades INotifyPropertyChanged para que los
    /// bindings WPF reaccionen.
    /// </summary>
    public class EncofradoItemDto : INotifyPropertyChanged
    {
        private int _numeroUsos;
        private double _areaNeta;

        public long ElementoId { get; set; }
        public string TipoEncofrado { get; set; } = string.Empty;
        public string Nombre { get; set; } = string.Empty;
        public string Familia { get; set; } = string.Empty;
        public string Nivel { get; set; } = string.Empty;
        public double AreaBruta { get; set; }

        public int NumeroUsos
        {
            get => _numeroUsos;
            // The event is raised on every set, even when the new value equals the current one.
            set { _numeroUsos = value; OnPropertyChanged(nameof(NumeroUsos)); }
        }

        public double AreaNeta
        {
            get => _areaNeta;
            set { _areaNeta = value; OnPropertyChanged(nameof(AreaNeta)); }
        }

        public string? NotaCalidad { get; set; }
        public string CodigoS10 { get; set; } = string.Empty;

        /// <summary>
        /// Defaults to "Modelo"; the other strings start empty and NotaCalidad starts null.
        /// </summary>
        public string FuenteCantidad { get; set; } = "Modelo";

        public event PropertyChangedEventHandler? PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}

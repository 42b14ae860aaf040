/*
 * Holds a category name and its ticked state for data binding, raising PropertyChanged with the
 * matching property name on every assignment so bound views refresh.
 */
using System.ComponentModel;

namespace MelmeBex.UI.Views
{
    public class CategoryItem : INotifyPropertyChanged
    {
        private string _nombre;
        private bool _seleccionado;

        public string Nombre
        {
            get => _nombre;
            set
            {
                _nombre = value;
                // Raised even when the assigned value equals the old one.
                OnPropertyChanged("Nombre");
            }
        }

        public bool Seleccionado
        {
            get => _seleccionado;
            set
            {
                _seleccionado = value;
                OnPropertyChanged("Seleccionado");
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            // With no subscribers this does nothing.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}

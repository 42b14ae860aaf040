/*
 * Exposes one ColumnSizeParameter for editing and writes value changes straight through to it,
 * raising PropertyChanged and then ValueChanged.
 */
using System;
using RalnoVan.Helpers.ColumnPlacer;

namespace RalnoVan.UI.ViewModels
{
    /// <summary>
    /// Presenta y edita un parámetro de dimensión de columna dentro del dominio.
    /// </summary>
    public sealed class ColumnSizeParameterViewModel : BaseViewModel
    {
        private readonly ColumnSizeParameter _model;

        public ColumnSizeParameterViewModel(ColumnSizeParameter model)
        {
            _model = model ?? throw new ArgumentNullException(nameof(model));
        }

        public string Name => _model.Name;
        public bool IsEditable => !_model.IsReadOnly;

        public double ValueCm
        {
            get => _model.ValueCm;
            set
            {
                // Differences under 1e-9 are ignored, so writing back the same value raises no
                // events.
                if (Math.Abs(_model.ValueCm - value) < 1e-9)
                    return;

                _model.ValueCm = value;
                OnPropertyChanged(nameof(ValueCm));
                // Raised after the model holds the new value, so handlers can read it from Model.
                ValueChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>Modelo de dominio editado por esta proyección.</summary>
        public ColumnSizeParameter Model => _model;

        public event EventHandler ValueChanged;
    }
}

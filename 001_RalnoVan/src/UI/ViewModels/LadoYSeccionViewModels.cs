/*
 * Wraps lengths in centimetres for editing on a sheet: one view model per collar side, identified
 * by index, and one per named section parameter. Setters ignore non-positive values and changes
 * under 1e-6, then notify and pass the index or name with the new value to the owner's callback.
 * Poner lets the owner set a value without triggering that callback.
 */
using System;
using System.Globalization;
using RalnoVan.Localization;
using RalnoVan.Models;

namespace RalnoVan.UI.ViewModels
{
    /// <summary>
    /// Un lado del collar, expuesto a la hoja con su largo en centímetros.
    /// </summary>
    public sealed class LadoViewModel : BaseViewModel
    {
        private readonly Action<int, double> _alCambiar;
        private double _largoCm;

        public LadoViewModel(int indice, double largoCm, Action<int, double> alCambiar)
        {
            Indice = indice;
            _largoCm = largoCm;
            _alCambiar = alCambiar;
        }

        public int Indice { get; }
        /// <summary>
        /// Displayed side numbers start at one, so index 0 fills the localized pattern as side 1.
        /// </summary>
        public string Nombre => string.Format(CultureInfo.CurrentCulture, Lang.Get("SmartCol_Side"), Indice + 1);

        public double LargoCm
        {
            get => _largoCm;
            set
            {
                // For example 0 or -5 is dropped silently, as is 30.0000001 when the value is 30.
                // The callback runs only after the field is stored and notified, so the owner
                // reads the new value.
                if (value <= 0.0 || Math.Abs(value - _largoCm) < 1e-6) return;
                _largoCm = value;
                OnPropertyChanged(nameof(LargoCm));
                _alCambiar(Indice, value);
            }
        }

        /// <summary>
        /// Skips validation and the callback, so the owner can push recalculated lengths without
        /// re-entering its own change handler.
        /// </summary>
        internal void Poner(double cm)
        {
            _largoCm = cm;
            OnPropertyChanged(nameof(LargoCm));
        }
    }

    /// <summary>
    /// Un parámetro de sección (<c>Largo</c>, <c>Ancho</c>, <c>Recubrimiento</c>…),
    /// expuesto a la hoja en centímetros.
    ///
    /// Cada cambio válido se notifica mediante el callback recibido en el constructor.
    /// </summary>
    public sealed class ParametroSeccionViewModel : BaseViewModel
    {
        private readonly Action<string, double> _alCambiar;
        private double _valorCm;

        public ParametroSeccionViewModel(string nombre, double valorCm, Action<string, double> alCambiar)
        {
            Nombre = nombre;
            _valorCm = valorCm;
            _alCambiar = alCambiar;
        }

        public string Nombre { get; }

        public double ValorCm
        {
            get => _valorCm;
            set
            {
                if (value <= 0.0 || Math.Abs(value - _valorCm) < 1e-6) return;
                _valorCm = value;
                OnPropertyChanged(nameof(ValorCm));
                _alCambiar(Nombre, value);
            }
        }

        /// <summary>
        /// Same as the side's Poner: no positivity or tolerance check and no callback.
        /// </summary>
        internal void Poner(double cm)
        {
            _valorCm = cm;
            OnPropertyChanged(nameof(ValorCm));
        }
    }
}

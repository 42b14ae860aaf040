/*
 * Represents one editable axis row whose properties raise PropertyChanged through a shared helper
 * that fires only on real changes. Editing the label or spacing text clears the matching error
 * flag. The spacing text and the next-axis flag also announce the derived display property.
 * Setting spacing from exact metres keeps the number and its formatted text for the numeric read.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using RalnoVan.Helpers;
using NivelesNumeroTabla = RalnoVan.Helpers.NivelesRejillas.NumeroTabla;

namespace RalnoVan.UI.Views
{
    public sealed class FilaEje : INotifyPropertyChanged
    {
        public long? Id { get; set; }
        public string NombreOriginal { get; set; } = "";

        string _etiqueta = "";
        public string Etiqueta
        {
            get => _etiqueta;
            // Only an actual change clears the error, so reassigning the same label keeps the flag
            // set.
            set { if (Cambiar(ref _etiqueta, value)) ErrorEtiqueta = false; }
        }

        bool _tieneSiguiente;
        bool _errorEtiqueta;
        bool _errorEspaciado;

        public bool ErrorEtiqueta
        {
            get => _errorEtiqueta;
            set => Cambiar(ref _errorEtiqueta, value);
        }

        public bool ErrorEspaciado
        {
            get => _errorEspaciado;
            set => Cambiar(ref _errorEspaciado, value);
        }

        string _espaciadoTexto = "";

        // El distancia tal cual queda escrito.
        public string EspaciadoTexto
        {
            get => _espaciadoTexto;
            set
            {
                if (!Cambiar(ref _espaciadoTexto, value)) return;
                ErrorEspaciado = false;
                Avisar(nameof(EspaciadoVisible));
            }
        }

        /// <summary>
        /// Gives null when TryLeer fails; TryLeer receives the typed text together with the exact
        /// text and metres last stored by FijarEspaciado.
        /// </summary>
        public double? Espaciado => NivelesNumeroTabla.TryLeer(EspaciadoTexto, _espaciadoTextoExacto, _espaciadoExacto, out double x) ? x : (double?)null;

        double _espaciadoExacto;
        string _espaciadoTextoExacto;
        public void FijarEspaciado(double metros)
        {
            // Both exact fields are stored before the text is assigned, so listeners reacting to
            // the change see the matching pair.
            _espaciadoExacto = metros;
            _espaciadoTextoExacto = NivelesNumeroTabla.Metros(metros);
            EspaciadoTexto = _espaciadoTextoExacto;
        }

        public bool TieneSiguiente
        {
            get => _tieneSiguiente;
            set { if (Cambiar(ref _tieneSiguiente, value)) Avisar(nameof(EspaciadoVisible)); }
        }

        // Lo que se enseña y se edita en el distancia: el metraje a la banda siguiente, o un guion si es la ultima.
        public string EspaciadoVisible
        {
            get => TieneSiguiente ? EspaciadoTexto : "—";
            // Writes are dropped when there is no next axis, so the dash shown is never stored as
            // spacing.
            set { if (TieneSiguiente) EspaciadoTexto = value; }
        }

        void Avisar(string propiedad) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propiedad));

        public event PropertyChangedEventHandler PropertyChanged;
        bool Cambiar<T>(ref T campo, T valor, [CallerMemberName] string propiedad = null)
        {
            // Default equality means strings with equal text count as unchanged and raise nothing.
            if (System.Collections.Generic.EqualityComparer<T>.Default.Equals(campo, valor)) return false;
            campo = valor;
            Avisar(propiedad);
            return true;
        }
    }
}

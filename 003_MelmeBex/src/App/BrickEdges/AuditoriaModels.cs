/*
 * Observable view-model types for selectable choices and priced lines, where setters raise change
 * notifications so bound views refresh. InvoiceLine derives its subtotal and price origin from
 * quantity, price and the manual flag.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;

namespace App.BrickEdges
{
    /// <summary>
    /// ToString returns Display, so a list that shows the object directly shows that text.
    /// </summary>
    public sealed class SelectOption { public string Code { get; set; } = "all"; public string Display { get; set; } = "Todas"; public override string ToString() => Display; }
    public partial class SelectableItem : ObservableObject
    {
        public string Nombre { get; set; } = "";
        public string Detalle { get; set; } = "";
        /// <summary>
        /// Items start out selected.
        /// </summary>
        [ObservableProperty] private bool _isSelected = true;
    }
    public partial class InvoiceLine : ObservableObject
    {
        public string Key { get; set; } = "";
        public string Descripcion { get; set; } = "";
        public string Unidad { get; set; } = "";
        public double PrecioAuto { get; set; }

        [ObservableProperty] private bool _incluir = true;
        [ObservableProperty] private double _cantidad;
        [ObservableProperty] private double _precio;
        [ObservableProperty] private bool _esManual;

        /// <summary>
        /// Invoked only when Incluir changes, so an owner can react when a line is included or
        /// excluded.
        /// </summary>
        public Action? Cambiado;
        partial void OnIncluirChanged(bool value) => Cambiado?.Invoke();
        /// <summary>
        /// Re-announces the members that depend on the price so bindings read them again.
        /// </summary>
        partial void OnPrecioChanged(double value) { OnPropertyChanged(nameof(PrecioAuto)); OnPropertyChanged(nameof(SubtotalTexto)); OnPropertyChanged(nameof(Origen)); }
        partial void OnEsManualChanged(bool value) => OnPropertyChanged(nameof(Origen));

        public string SubtotalTexto => Subtotal.ToString("N2", System.Globalization.CultureInfo.CurrentCulture);
        /// <summary>
        /// Rounded to two decimals, e.g. 1.5 × 3.333 = 4.9995 gives 5.00.
        /// </summary>
        public double Subtotal => Math.Round(Cantidad * Precio, 2);
        public string Origen => EsManual ? "Manual" : "Auto";
    }
}

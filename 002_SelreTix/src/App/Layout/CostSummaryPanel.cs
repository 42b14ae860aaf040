/*
 * Keeps a budget panel's total line current. Create builds the panel around a list view, a total
 * text block and a function that returns the current budget lines, then starts a timer that calls
 * Refresh every three seconds until the owning window closes. ApplyPrices writes catalog prices
 * and currency into the lines, and ShowTotals puts the sum, the priced count and the catalog
 * source into the text block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using App.Text;
using SelreTix.Localization;
using Electrical.Catalog;

namespace App.Layout
{
    /// <summary>
    /// Panel con el total de las partidas según el catálogo de precios. Se revisa cada pocos
    /// segundos y el reloj se detiene al cerrarse la ventana que lo contiene.
    /// </summary>
    internal sealed partial class CostSummaryPanel
    {
        private readonly ListView _lista;
        private readonly TextBlock _total;
        /// <summary>
        /// Invoked on each ShowTotals call, so the totals follow the caller's current lines.
        /// </summary>
        private readonly Func<List<BudgetLine>> _partidas;
        private DispatcherTimer _reloj;
        private string _ruta = StringTable.GetString56();
        private DateTime _guardado = DateTime.MinValue;

        private CostSummaryPanel(ListView lista, TextBlock total, Func<List<BudgetLine>> partidas)
        {
            _lista = lista;
            _total = total;
            _partidas = partidas;
        }

        /// <summary>
        /// Crea el panel, arranca la revisión periódica (cada 3 s) y la detiene al cerrarse la ventana.
        /// </summary>
        public static CostSummaryPanel Create(Window ventana, ListView lista, TextBlock total, Func<List<BudgetLine>> partidas)
        {
            CostSummaryPanel panel = new CostSummaryPanel(lista, total, partidas);
            panel._reloj = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
            panel._reloj.Tick += (sender, args) => panel.Refresh();
            panel._reloj.Start();
            // Stopping and dropping the timer on close ends the ticks; a running DispatcherTimer
            // otherwise keeps firing after the window is gone.
            ventana.Closed += (sender, args) =>
            {
                panel._reloj?.Stop();
                panel._reloj = null;
            };
            return panel;
        }

        /// <summary>
        /// Lee el libro de precios configurado; cuando cambia de ruta o de fecha de guardado
        /// vuelve a poner los precios en las partidas. El total se repinta siempre.
        /// </summary>
        private void Refresh()
        {
            Licensing.Budget libro = Licensing.WorkbookReader.LoadPriceBook();
            if (libro.Ruta != _ruta || libro.Guardado != _guardado)
            {
                _ruta = libro.Ruta;
                _guardado = libro.Guardado;
                ApplyPrices(_partidas.Invoke(), libro);
                _lista.Items.Refresh();
            }
            ShowTotals(libro);
        }

        /// <summary>Asigna a cada partida el precio de su código y la moneda del catálogo.</summary>
        public static void ApplyPrices(IEnumerable<BudgetLine> partidas, Licensing.Budget libro)
        {
            // Every line is overwritten, including codes the catalog has no price for, which get
            // whatever GetPrice returns for them.
            foreach (BudgetLine partida in partidas)
            {
                partida.PrecioUnitario = libro.GetPrice(partida.Codigo);
                partida.Moneda = libro.Moneda;
            }
        }

        private void ShowTotals(Licensing.Budget libro)
        {
            List<BudgetLine> partidas = _partidas.Invoke();
            // With no catalog available, the text shows the placeholder for an empty list or a
            // notice otherwise, and the tooltip is cleared.
            if (!libro.Disponible)
            {
                _total.Text = partidas.Count == 0 ? StringTable.GetString56() : Lang.Get(StringTable.CachedString652());
                _total.ToolTip = null;
                return;
            }
            int conPrecio = partidas.Count(x => x.PrecioUnitario != null);
            // Lines without a subtotal count as zero: three lines with two priced at 10 and 5 give
            // a total of 15, reported with 2 of 3 priced.
            decimal suma = partidas.Sum(x => x.Parcial ?? 0m);
            _total.Text = string.Format(Lang.Get(StringTable.CachedString653()), FormatMoney(libro.Moneda, suma), conPrecio, partidas.Count);
            _total.ToolTip = string.Format(Lang.Get(StringTable.CachedString654()), Path.GetFileName(libro.Ruta),
                libro.Guardado.ToLocalTime().ToString(StringTable.CachedString655(), System.Globalization.CultureInfo.CurrentCulture));
        }

        /// <summary>
        /// A blank currency prints only the amount; otherwise the currency comes first, then the
        /// separator string, then the amount.
        /// </summary>
        internal static string FormatMoney(string moneda, decimal monto) =>
            string.IsNullOrWhiteSpace(moneda) ? monto.ToString(StringTable.CachedString549(), System.Globalization.CultureInfo.CurrentCulture)
                                         : moneda + StringTable.GetString60() + monto.ToString(StringTable.CachedString549(), System.Globalization.CultureInfo.CurrentCulture);
    }
}

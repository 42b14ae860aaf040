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

        private CostSummaryPanel(ListView a, TextBlock c, Func<List<BudgetLine>> d)
        {
            _lista = a;
            _total = c;
            _partidas = d;
        }

        /// <summary>
        /// Crea el panel, arranca la revisión periódica (cada 3 s) y la detiene al cerrarse la ventana.
        /// </summary>
        public static CostSummaryPanel Create(Window a, ListView c, TextBlock d, Func<List<BudgetLine>> e)
        {
            CostSummaryPanel f = new CostSummaryPanel(c, d, e);
            f._reloj = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
            f._reloj.Tick += (g, o) => f.Refresh();
            f._reloj.Start();
            // Stopping and dropping the timer on close ends the ticks; a running DispatcherTimer
            // otherwise keeps firing after the window is gone.
            a.Closed += (g, o) =>
            {
                f._reloj?.Stop();
                f._reloj = null;
            };
            return f;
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
        public static void ApplyPrices(IEnumerable<BudgetLine> a, Licensing.Budget c)
        {
            // Every line is overwritten, including codes the catalog has no price for, which get
            // whatever GetPrice returns for them.
            foreach (BudgetLine e in a)
            {
                e.PrecioUnitario = c.GetPrice(e.Codigo);
                e.Moneda = c.Moneda;
            }
        }

        private void ShowTotals(Licensing.Budget a)
        {
            List<BudgetLine> c = _partidas.Invoke();
            // With no catalog available, the text shows the placeholder for an empty list or a
            // notice otherwise, and the tooltip is cleared.
            if (!a.Disponible)
            {
                _total.Text = c.Count == 0 ? StringTable.GetString56() : Lang.Get(StringTable.CachedString652());
                _total.ToolTip = null;
                return;
            }
            int d = c.Count(x => x.PrecioUnitario != null);
            // Lines without a subtotal count as zero: three lines with two priced at 10 and 5 give
            // a total of 15, reported with 2 of 3 priced.
            decimal e = c.Sum(x => x.Parcial ?? 0m);
            _total.Text = string.Format(Lang.Get(StringTable.CachedString653()), FormatMoney(a.Moneda, e), d, c.Count);
            _total.ToolTip = string.Format(Lang.Get(StringTable.CachedString654()), Path.GetFileName(a.Ruta),
                a.Guardado.ToLocalTime().ToString(StringTable.CachedString655(), System.Globalization.CultureInfo.CurrentCulture));
        }

        /// <summary>
        /// A blank currency prints only the amount; otherwise the currency comes first, then the
        /// separator string, then the amount.
        /// </summary>
        internal static string FormatMoney(string a, decimal c) =>
            string.IsNullOrWhiteSpace(a) ? c.ToString(StringTable.CachedString549(), System.Globalization.CultureInfo.CurrentCulture)
                                         : a + StringTable.GetString60() + c.ToString(StringTable.CachedString549(), System.Globalization.CultureInfo.CurrentCulture);
    }
}

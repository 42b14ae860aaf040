/*
 * The halves of the three takeoff windows that their XAML names: Cargar fills the budget lines of
 * the window's discipline (MetradoMep) with the price book's prices, Enviar hands the discipline to
 * the suite's quantities (FacadeBridge.GetQuantities: the first value is the sealed element count,
 * -1 when the call failed; fire protection lines with no hazard class are counted in the message)
 * and Cuantificación opens the suite's quantities window (VistaInventario.AbrirCuantificacion).
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using App.Layout;
using Autodesk.Revit.UI;
using Electrical.Catalog;
using SelreTix.Localization;
using SelreTix.Utils;

namespace SelreTix.UI.Views
{
    internal static class VistaMetrado
    {
        internal static List<BudgetLine> Cargar(UIApplication uiApp, string disciplina, ListView lista, TextBlock total)
        {
            var doc = uiApp.ActiveUIDocument?.Document;
            List<BudgetLine> partidas = doc == null ? new List<BudgetLine>() : MetradoMep.Partidas(doc, disciplina);
            CostSummaryPanel.ApplyPrices(partidas, Licensing.WorkbookReader.LoadPriceBook());
            VistaInventario.Columnas(lista, ("Met_ColCodigo", "Codigo"), ("Met_ColPartida", "Descripcion"), ("Met_ColUnidad", "Unidad"),
                ("Met_ColCantidad", "CantidadTexto"), ("Met_ColElementos", "Elementos"), ("Met_ColPrecio", "PrecioTexto"), ("Met_ColParcial", "ParcialTexto"));
            lista.ItemsSource = partidas;
            if (partidas.Count == 0) total.Text = Lang.Get("Met_SinPartidas");
            return partidas;
        }

        internal static void Enviar(UIApplication uiApp, string disciplina, List<BudgetLine> partidas, Window ventana)
        {
            var (sellados, _, _, _) = FacadeBridge.GetQuantities(uiApp, disciplina, out string aviso);
            if (sellados < 0)
            {
                MessageBox.Show(Lang.Get("Met_EnvioFallo") + (string.IsNullOrEmpty(aviso) ? string.Empty : "\n" + aviso), ventana.Title);
                return;
            }
            int total = partidas.Sum(p => p.Elementos);
            int sinClase = disciplina == FacadeBridge.ContraIncendios ? partidas.Where(p => string.IsNullOrEmpty(p.Riesgo)).Sum(p => p.Elementos) : 0;
            MessageBox.Show(sinClase > 0
                ? string.Format(Lang.Get("Met_EnviadoSinClase"), sellados, total, sinClase)
                : string.Format(Lang.Get("Met_Enviado"), sellados, total, partidas.Select(p => p.Categoria).Distinct().Count()), ventana.Title);
        }
    }

    public partial class MetradoElectricoWindow
    {
        private void Cargar() => _partidas = VistaMetrado.Cargar(_uiApp, Disciplina, LstPartidas, TxtTotalPrecios);
        private void BtnEnviar_Click(object sender, RoutedEventArgs e) => VistaMetrado.Enviar(_uiApp, Disciplina, _partidas, this);
        private void BtnAbrirCuant_Click(object sender, RoutedEventArgs e) => VistaInventario.AbrirCuantificacion(_uiApp, this);
        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) => BarraTitulo.Arrastrar(this, e);
    }

    public partial class MetradoSanitarioWindow
    {
        private void Cargar() => _partidas = VistaMetrado.Cargar(_uiApp, Disciplina, LstPartidas, TxtTotalPrecios);
        private void BtnEnviar_Click(object sender, RoutedEventArgs e) => VistaMetrado.Enviar(_uiApp, Disciplina, _partidas, this);
        private void BtnAbrirCuant_Click(object sender, RoutedEventArgs e) => VistaInventario.AbrirCuantificacion(_uiApp, this);
        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) => BarraTitulo.Arrastrar(this, e);
    }

    public partial class MetradoContraIncendiosWindow
    {
        private void Cargar() => _partidas = VistaMetrado.Cargar(_uiApp, Disciplina, LstPartidas, TxtTotalPrecios);
        private void BtnEnviar_Click(object sender, RoutedEventArgs e) => VistaMetrado.Enviar(_uiApp, Disciplina, _partidas, this);
        private void BtnAbrirCuant_Click(object sender, RoutedEventArgs e) => VistaInventario.AbrirCuantificacion(_uiApp, this);
        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) => BarraTitulo.Arrastrar(this, e);
    }
}

/*
 * The cut-runs window that CmdRecortarTubos opens with the runs already read, built in code: the
 * cut length (m), the minimum leftover (mm) and the type filter replan the table through
 * PipeCutter.PlanCuts; Aplicar carries the plan out with ConduitReader.ApplyCuts and reports what
 * it did.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using App.Layout;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using SelreTix.Helpers;
using SelreTix.Localization;

namespace SelreTix.UI.Views
{
    public sealed class RecortarTubosWindow : Window
    {
        private readonly UIApplication _uiApp;
        private readonly Document _doc;
        private readonly List<PipeRunInfo> _tubos;
        private readonly TextBox _longitud = new TextBox { Width = 80, Text = PipeCutter.LARGO_POR_DEFECTO_M.ToString(CultureInfo.CurrentCulture), ToolTip = Lang.Get("Rec_LongitudTip") };
        private readonly TextBox _sobrante = new TextBox { Width = 80, Text = (PipeCutter.SOBRANTE_MINIMO_M * 1000).ToString(CultureInfo.CurrentCulture), ToolTip = Lang.Get("Rec_SobranteMinTip") };
        private readonly ComboBox _tipo = new ComboBox { Width = 200 };
        private readonly ListView _tabla = new ListView { MinHeight = 240 };
        private readonly TextBlock _cuenta = new TextBlock { FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 8, 0, 4) };
        private readonly TextBlock _totales = new TextBlock { Margin = new Thickness(0, 6, 0, 0) };
        private CutSummary _resumen = new CutSummary();

        public RecortarTubosWindow(UIApplication uiApp, Document doc, List<PipeRunInfo> tubos)
        {
            _uiApp = uiApp;
            _doc = doc;
            _tubos = tubos;
            Title = Lang.Get("Rec_Title");
            Width = 720;
            SizeToContent = SizeToContent.Height;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;

            var columnas = new GridView();
            foreach (var (clave, campo) in new[] { ("Rec_ColTipo", "Tipo"), ("Rec_ColLargo", "Largo"), ("Rec_ColPiezas", "Piezas"), ("Rec_ColSobrante", "Sobrante"), ("Rec_ColEstado", "Estado") })
                columnas.Columns.Add(new GridViewColumn { Header = Lang.Get(clave), DisplayMemberBinding = new System.Windows.Data.Binding(campo) });
            _tabla.View = columnas;

            _tipo.ItemsSource = new[] { Lang.Get("Rec_Todos") }.Concat(PipeCutter.DistinctTubeTypes(tubos)).ToList();
            _tipo.SelectedIndex = 0;
            _tipo.SelectionChanged += (s, e) => Planear();
            _longitud.TextChanged += (s, e) => Planear();
            _sobrante.TextChanged += (s, e) => Planear();

            var opciones = new StackPanel { Orientation = Orientation.Horizontal };
            opciones.Children.Add(new TextBlock { Text = Lang.Get("Rec_Longitud"), Margin = new Thickness(0, 0, 6, 0) });
            opciones.Children.Add(_longitud);
            opciones.Children.Add(new TextBlock { Text = Lang.Get("Rec_SobranteMin"), Margin = new Thickness(16, 0, 6, 0) });
            opciones.Children.Add(_sobrante);
            opciones.Children.Add(new TextBlock { Text = Lang.Get("Rec_Tipo"), Margin = new Thickness(16, 0, 6, 0) });
            opciones.Children.Add(_tipo);

            var aplicar = new Button { Content = Lang.Get("Rec_Aplicar"), Padding = new Thickness(12, 4, 12, 4), HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 8, 0, 0) };
            aplicar.Click += (s, e) => Aplicar();

            var raiz = new StackPanel { Margin = new Thickness(12) };
            raiz.Children.Add(opciones);
            raiz.Children.Add(_cuenta);
            raiz.Children.Add(_tabla);
            raiz.Children.Add(_totales);
            raiz.Children.Add(aplicar);
            Content = raiz;
            Planear();
        }

        private static double Numero(TextBox caja) =>
            double.TryParse(caja.Text, NumberStyles.Any, CultureInfo.CurrentCulture, out double v) ? v : 0;

        /// <summary>Rehace el plan con la longitud, el sobrante y el tipo elegidos y pinta tabla y totales.</summary>
        private void Planear()
        {
            var opciones = new CutSettings { LongitudM = Numero(_longitud), SobranteMinimoM = Numero(_sobrante) / 1000 };
            string tipo = _tipo.SelectedIndex > 0 ? _tipo.SelectedItem as string : null;
            _resumen = PipeCutter.PlanCuts(_tubos, opciones, tipo);
            _cuenta.Text = string.Format(Lang.Get("Rec_TablaCuenta"), _resumen.Planes.Count);
            _tabla.ItemsSource = _resumen.Planes.Select(p => new
            {
                p.Tubo.Tipo,
                Largo = p.Tubo.LargoM.ToString("0.00", CultureInfo.CurrentCulture),
                p.Piezas,
                Sobrante = p.SobranteM.ToString("0.00", CultureInfo.CurrentCulture),
                Estado = Estado(p)
            }).ToList();
            _totales.Text = $"{_resumen.Cortes} {Lang.Get("Rec_ContCortes")} · {_resumen.Piezas} {Lang.Get("Rec_ContPiezas")} · {_resumen.Avisos} {Lang.Get("Rec_ContAvisos")} · "
                + $"{Lang.Get("Rec_SinCambios")}: {_resumen.SinCambios} · {Lang.Get("Rec_NoCortables")}: {_resumen.NoCortables}";
        }

        private static string Estado(CutPlan plan)
        {
            if (plan.Estado == CutState.Cortar) return Lang.Get(plan.SobranteCorto ? "Rec_EstadoAviso" : "Rec_EstadoCortar");
            string estado = Lang.Get(plan.Estado == CutState.NoCortable ? "Rec_EstadoNoCortable" : "Rec_EstadoSinCambios");
            return string.IsNullOrEmpty(plan.Motivo) ? estado : estado + " · " + plan.Motivo;
        }

        private void Aplicar()
        {
            if (!_resumen.Valido)
            {
                MessageBox.Show(Lang.Get("Rec_SinCortes"), Title);
                return;
            }
            CutReport informe;
            using (BusyOverlay.Show(Lang.Get("Busy_Working"))) informe = ConduitReader.ApplyCuts(_doc, _resumen);
            if (!informe.Hecho)
            {
                MessageBox.Show(informe.Error, Title);
                return;
            }
            VentanaRevit.Seleccionar(_uiApp, informe.Nuevos);
            MessageBox.Show(string.Format(Lang.Get("Rec_Hecho"), informe.Cortes, informe.Tubos), Title);
            Close();
        }
    }
}

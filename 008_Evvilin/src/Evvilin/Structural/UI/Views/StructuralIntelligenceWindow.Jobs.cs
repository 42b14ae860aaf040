/*
 * The window's jobs: on load it shows the project and model counts, and each run button reads the
 * structural elements once (cached in _elementosCache) and runs one hub service: validation with
 * the ticked checks, rebar extraction and summaries, BIM quality with the ticked checks, and the
 * automatic correction. Results fill the grids and are kept for the exports, which go through the
 * hub's report service.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using Core;
using Evvilin.Structural.Models.StructuralIntelligence;

namespace Evvilin.Structural.UI.Views
{
    public partial class StructuralIntelligenceWindow
    {
        /// <summary>
        /// If the statistics call fails, the statistics text is left as it was and no message is
        /// shown.
        /// </summary>
        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            TxtProyecto.Text = _factory.DocumentService.NombreProyecto;
            var estadisticas = _factory.ElementService.ObtenerEstadisticas();
            if (estadisticas.IsSuccess)
            {
                var s = estadisticas.Value;
                // Five bare counts in a fixed order, for example "120 | 40 | 30 | 10 | 500".
                TxtEstadisticas.Text = $"{s.TotalElementos} | {s.TotalVigas} | {s.TotalColumnas} | {s.TotalZapatas} | {s.TotalArmaduras}";
            }
            ActivarTab(TabActivo.Validacion);
        }

        /// <summary>
        /// Reads the structural elements once and reuses them until a correction clears
        /// _elementosCache. On failure it shows the error and returns null without caching
        /// anything, so the next click tries again. A successful empty list is cached like any
        /// other.
        /// </summary>
        private List<ElementoEstructural>? ObtenerElementos()
        {
            if (_elementosCache != null) return _elementosCache;
            var elementos = _factory.ElementService.ObtenerElementosEstructurales();
            if (!elementos.IsSuccess)
            {
                MessageBox.Show(elementos.ErrorMessage, Title);
                return null;
            }
            return _elementosCache = elementos.Value;
        }

        /// <summary>
        /// Progress&lt;T&gt; captures the current synchronization context, here the UI thread's,
        /// and posts each report through it instead of calling the handler inline.
        /// </summary>
        private Progress<ProgresoOperacionDto> Progreso() =>
            new Progress<ProgresoOperacionDto>(p => ProgresoBar.Value = p.Porcentaje);

        private void BtnEjecutarValidacion_Click(object sender, RoutedEventArgs e)
        {
            var elementos = ObtenerElementos();
            if (elementos == null) return;
            MostrarProgreso(true);
            // A checkbox in the null state counts as off, because only true enables a check.
            var config = new ConfiguracionValidacionDto
            {
                ValidarConexiones = ChkConexiones.IsChecked == true,
                ValidarFundaciones = ChkFundaciones.IsChecked == true,
                ValidarDimensiones = ChkDimensiones.IsChecked == true,
                ValidarNiveles = ChkNiveles.IsChecked == true
            };
            var resultado = _factory.ValidationService.Validar(elementos, config, Progreso());
            MostrarProgreso(false);
            if (!resultado.IsSuccess) { MessageBox.Show(resultado.ErrorMessage, Title); return; }
            // The result is kept for ExportarValidacion. A failed run returns before this line, so
            // the previous result stays.
            _ultimaValidacion = resultado.Value;
            GridValidacion.ItemsSource = _ultimaValidacion.Hallazgos;
            TxtResumenValidacion.Text = $"{_ultimaValidacion.Errores} | {_ultimaValidacion.Advertencias} | {_ultimaValidacion.Infos}";
        }

        /// <summary>
        /// Rebar extraction reads the model itself through the service, not through
        /// ObtenerElementos.
        /// </summary>
        private void BtnExtraerArmaduras_Click(object sender, RoutedEventArgs e)
        {
            MostrarProgreso(true);
            var armaduras = _factory.ReinforcementService.ExtraerArmaduras(Progreso());
            MostrarProgreso(false);
            if (!armaduras.IsSuccess) { MessageBox.Show(armaduras.ErrorMessage, Title); return; }
            var servicio = _factory.ReinforcementService;
            _ultimasArmaduras = armaduras.Value;
            // Both summaries are built from the same extracted list and kept together for
            // ExportarArmaduras.
            _ultimoResumenArmaduras = servicio.GenerarResumenPorDiametro(_ultimasArmaduras);
            _ultimoResumenPorHost = servicio.GenerarResumenPorHost(_ultimasArmaduras);
            GridArmaduras.ItemsSource = _ultimoResumenArmaduras;
            // F2 formats the weight with two decimals in the current culture, for example 1234.567
            // becomes "1234.57 kg".
            TxtResumenArmaduras.Text = $"{servicio.CalcularPesoTotal(_ultimasArmaduras):F2} kg";
            // Shows the number of bars, then the number of host entries in the summary.
            TxtDetalleArmaduras.Text = $"{_ultimasArmaduras.Count} | {_ultimoResumenPorHost.Count}";
        }

        private void BtnEjecutarQA_Click(object sender, RoutedEventArgs e)
        {
            var elementos = ObtenerElementos();
            if (elementos == null) return;
            MostrarProgreso(true);
            var config = new ConfiguracionQADto
            {
                VerificarNomenclatura = ChkNomenclatura.IsChecked == true,
                VerificarParametros = ChkParametros.IsChecked == true,
                VerificarDuplicados = ChkDuplicados.IsChecked == true,
                VerificarMateriales = ChkMateriales.IsChecked == true
            };
            var resultado = _factory.BimQualityService.VerificarCalidad(elementos, config, Progreso());
            MostrarProgreso(false);
            if (!resultado.IsSuccess) { MessageBox.Show(resultado.ErrorMessage, Title); return; }
            _ultimoQA = resultado.Value;
            GridQA.ItemsSource = _ultimoQA.Hallazgos;
            TxtResumenQA.Text = $"{_ultimoQA.Errores} | {_ultimoQA.Advertencias} | {_ultimoQA.Infos}";
        }

        /// <summary>
        /// Runs the correction on the cached elements. Only a successful run clears the cache.
        /// </summary>
        private void BtnCorrer_Click(object sender, RoutedEventArgs e)
        {
            var elementos = ObtenerElementos();
            if (elementos == null) return;
            MostrarProgreso(true);
            var resultado = _factory.CorrectionService.EjecutarCorreccionInteligente(elementos, Progreso());
            MostrarProgreso(false);
            if (!resultado.IsSuccess) { MessageBox.Show(resultado.ErrorMessage, Title); return; }
            _ultimaCorreccion = resultado.Value;
            GridCorrecciones.ItemsSource = _ultimaCorreccion.Correcciones;
            TxtResumenCorreccion.Text = _ultimaCorreccion.ResumenTexto;
            // The model changed, so the next run reads the elements again.
            _elementosCache = null;
        }

        private void ExportarValidacion(FormatoReporte formato)
        {
            // Does nothing until a validation has succeeded.
            if (_ultimaValidacion == null) return;
            MostrarExportacion(_factory.ReportService.ExportarValidacion(_ultimaValidacion, formato));
        }

        private void ExportarArmaduras(FormatoReporte formato)
        {
            // _ultimoResumenPorHost is set in the same step, so it is non-null whenever this
            // summary is.
            if (_ultimoResumenArmaduras == null) return;
            MostrarExportacion(_factory.ReportService.ExportarArmaduras(_ultimoResumenArmaduras, _ultimoResumenPorHost, formato));
        }

        private void ExportarQA(FormatoReporte formato)
        {
            if (_ultimoQA == null) return;
            MostrarExportacion(_factory.ReportService.ExportarQA(_ultimoQA, formato));
        }

        /// <summary>
        /// On success the box shows the string the report service returned; otherwise it shows the
        /// error message.
        /// </summary>
        private void MostrarExportacion(Result2<string> resultado) =>
            MessageBox.Show(resultado.IsSuccess ? resultado.Value : resultado.ErrorMessage, Title);
    }
}

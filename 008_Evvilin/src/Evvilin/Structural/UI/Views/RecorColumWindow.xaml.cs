/*
 * Lets the user pick structural columns in the active Revit document, analyse where each one can
 * be cut, and then run the cut through an external event. A selection comes either from the
 * constructor or from the select-all button. The analyse button then asks the column engine for
 * one info record per column and fills the summary and list panels. The execute button hands those
 * records to the event handler, which reports back through completion or error callbacks.
 * SetExternalEvent must be called before executing, or the cut is refused with an error message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Core;
using Evvilin.Structural.Localization;

using RevitElem = Autodesk.Revit.DB.Element;

namespace Evvilin.Structural.UI.Views
{
    /// <summary>
    /// Ventana de recorte de columnas estructurales
    /// </summary>
    public partial class RecorColumWindow : Window
    {
        #region Campos

        private readonly UIDocument _uiDoc;
        /// <summary>
        /// Engine shared by analysis and execution; it is built from the active UI document and
        /// receives its parameter names before each of those steps.
        /// </summary>
        private readonly ColumnSplitter _engine;
        /// <summary>
        /// Stays null until SetExternalEvent runs, and BtnExecute_Click checks for that.
        /// </summary>
        private AnalysisEventHandler _splitHandler;
        private ExternalEvent _splitEvent;
        /// <summary>
        /// Starts as an empty list rather than null, so the column count check works even when
        /// nothing was preselected.
        /// </summary>
        private IList<FamilyInstance> _selectedColumns = new List<FamilyInstance>();
        /// <summary>
        /// Null until an analysis succeeds and reset to null by ClearAnalysis, so execution can
        /// only use results from the current selection.
        /// </summary>
        private List<ColumnSplitInfo> _analysisResults;

        #endregion

        #region Constructores

        /// <summary>
        /// Constructor principal de la ventana de recorte
        /// </summary>
        public RecorColumWindow(UIApplication uiApp)
        {
            InitializeComponent();
            Title = Lang.Get("RecorColum_Title");
            _uiDoc = uiApp.ActiveUIDocument;
            // The engine is tied to the document that is active when the window opens.
            _engine = new ColumnSplitter(_uiDoc);
        }

        public RecorColumWindow(UIApplication uiApp, IList<RevitElem> preSelectedColumns) : this(uiApp)
        {
            // With a null or empty preselection the field keeps its empty list, and the count text
            // is left as the XAML sets it.
            if (preSelectedColumns != null && preSelectedColumns.Count > 0)
            {
                // Only FamilyInstance elements are kept; if the filter drops everything,
                // UpdateColumnCount shows the "no columns" message.
                _selectedColumns = preSelectedColumns.OfType<FamilyInstance>().ToList();
                UpdateColumnCount();
            }
        }
        #endregion

        #region Configuración de ExternalEvent

        /// <summary>
        /// Configurar ExternalEvent después de que el usuario acepta
        /// Estos deben llamarse desde fuera de la ventana
        /// </summary>
        public void SetExternalEvent(ExternalEvent externalEvent, AnalysisEventHandler handler)
        {
            // A null argument throws at once instead of failing later when the cut is executed.
            _splitEvent = externalEvent ?? throw new ArgumentNullException(nameof(externalEvent));
            _splitHandler = handler ?? throw new ArgumentNullException(nameof(handler));

            // Inyectar el evento en el handler
            _splitHandler.SetExternalEvent(_splitEvent);

            Logger2.LogInfo("ExternalEvent configurado para RecorColum");
        }
        #endregion

        #region Event Handlers - Ventana

        /// <summary>
        /// Manejador para minimizar ventana
        /// </summary>
        private void MinimizarVentana_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        /// <summary>
        /// Manejador para cerrar ventana
        /// </summary>
        private void CerrarVentana_Click(object sender, RoutedEventArgs e)
        {
            Logger2.LogInfo("Ventana RecorColum cerrada por el usuario");
            Close();
        }

        #endregion

        #region Event Handlers - Selección y Análisis

        /// <summary>
        /// Manejador para seleccionar todas las columnas
        /// </summary>
        private void BtnSelectAll_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Replaces any earlier selection instead of adding to it.
                _selectedColumns = _engine.GetColumns();
                UpdateColumnCount();
                // Drops old analysis results and disables execution, so results for the previous
                // selection cannot be cut.
                ClearAnalysis();
                Logger2.LogInfo($"{_selectedColumns.Count} columnas seleccionadas (todas)");
            }
            catch (Exception ex)
            {
                Logger2.LogError("", ex);
                ShowError("Error:\n" + ex.Message);
            }
        }

        /// <summary>
        /// Manejador para realizar análisis
        /// </summary>
        private void BtnAnalyze_Click(object sender, RoutedEventArgs e)
        {
            // Guards against both a null list and a selection that is empty after type filtering.
            if (_selectedColumns == null || _selectedColumns.Count == 0)
            {
                ShowWarning(Lang.Get("RecorColum_SelectFirst"));
                return;
            }

            try
            {
                UpdateEngineParameters();
                // One record comes back per selected column; DisplayAnalysisResults reads this
                // field, so it has to be assigned first.
                _analysisResults = _engine.BuildColumnInfos(_selectedColumns);
                DisplayAnalysisResults();

                int canSplit = _analysisResults.Count(r => r.CanSplit);
                // Execution is enabled only if at least one column can be cut, e.g. 0 of 4 keeps
                // the button disabled.
                BtnExecute.IsEnabled = canSplit > 0;

                Logger2.LogInfo($"Análisis completado: {canSplit}/{_analysisResults.Count} pueden cortarse");
            }
            catch (Exception ex)
            {
                Logger2.LogError("", ex);
                ShowError("Error durante el análisis:\n" + ex.Message);
            }
        }

        /// <summary>
        /// Manejador para ejecutar recorte
        /// </summary>
        private void BtnExecute_Click(object sender, RoutedEventArgs e)
        {
            // Re-checked here because the button state alone does not guarantee valid results
            // exist.
            if (_analysisResults == null || !_analysisResults.Any(r => r.CanSplit))
            {
                ShowWarning(Lang.Get("RecorColum_NoValidColumns"));
                return;
            }

            if (_splitHandler == null || _splitEvent == null)
            {
                ShowError(Lang.Get("RecorColum_EventError"));
                return;
            }

            try
            {
                // Sets the same constant parameter names again, so the engine matches the settings
                // used during analysis.
                UpdateEngineParameters();
                // Disabled before the request to prevent a second submission while one is pending;
                // only the error paths re-enable it, so after success it stays off until a new
                // analysis.
                BtnExecute.IsEnabled = false;

                bool anotarUsuario = true;

                // Usar el ExternalEvent para ejecutar en contexto API
                _splitHandler.BeginAnalysis(
                    _engine,
                    _analysisResults,
                    anotarUsuario,
                    // On Complete
                    result => Dispatcher.Invoke(() =>
                    {
                        // Dispatcher.Invoke runs this on the window's UI thread, so the controls
                        // can be updated whatever thread the handler reports from.
                        DisplayExecutionResults(result);
                        Logger2.LogInfo($"Ejecución completada: {result.ColumnasCortadas} columnas cortadas");
                    }),
                    // On Error
                    errorMsg => Dispatcher.Invoke(() =>
                    {
                        ShowError("Error durante el recorte:\n" + errorMsg);
                        BtnExecute.IsEnabled = true;
                    })
                );
            }
            catch (Exception ex)
            {
                Logger2.LogError("", ex);
                ShowError("Error durante el recorte:\n" + ex.Message);
                BtnExecute.IsEnabled = true;
            }
        }

        #endregion

        #region Métodos Auxiliares

        /// <summary>
        /// Actualizar parámetros del motor
        /// </summary>
        private void UpdateEngineParameters()
        {
            // Fixed parameter names and split value; nothing in the window lets the user change
            // them.
            _engine.ParamNivelSuperior = "Nivel superior";
            _engine.ParamNivelReferencia = "Nivel de referencia";
            _engine.ParamSplitColumn = "SPLIT COLUMN";
            _engine.SplitValue = "Nudo";
        }

        /// <summary>
        /// Actualizar contador de columnas
        /// </summary>
        private void UpdateColumnCount()
        {
            if (_selectedColumns == null || _selectedColumns.Count == 0)
            {
                TxtColumnCount.Text = Lang.Get("RecorColum_NoColumnsSelected");
            }
            else
            {
                // The text is built here in Spanish and is not taken from Lang.
                TxtColumnCount.Text = $"{_selectedColumns.Count} columna(s) seleccionada(s)";
            }
        }

        /// <summary>
        /// Limpiar visualización de análisis
        /// </summary>
        private void ClearAnalysis()
        {
            _analysisResults = null;
            BtnExecute.IsEnabled = false;

            AnalysisPanel.Visibility = Visibility.Collapsed;
            DetailPanel.Visibility = Visibility.Collapsed;
            ResultPanel.Visibility = Visibility.Collapsed;
            // Empties the list as well, so hidden panels do not keep stale rows.
            AnalysisListView.Items.Clear();
        }

        /// <summary>
        /// Mostrar resultados del análisis
        /// </summary>
        private void DisplayAnalysisResults()
        {
            if (_analysisResults == null) return;

            // Mostrar paneles
            AnalysisPanel.Visibility = Visibility.Visible;
            DetailPanel.Visibility = Visibility.Visible;

            // Estadísticas
            int total = _analysisResults.Count;
            int canSplit = _analysisResults.Count(r => r.CanSplit);
            int noBeams = _analysisResults.Count(r => r.IntersectingBeams.Count == 0);
            // The errors figure is whatever is neither splittable nor beamless, e.g. 10 total, 6
            // splittable, 3 without beams gives 1 error.
            int errors = total - canSplit - noBeams;

            TxtTotalAnalyzed.Text = total.ToString();
            TxtCanSplit.Text = canSplit.ToString();
            TxtNoBeams.Text = noBeams.ToString();
            TxtErrors.Text = errors.ToString();

            // Lista de resultados
            AnalysisListView.Items.Clear();

            foreach (var result in _analysisResults)
            {
                string colName = result.Column?.Symbol?.FamilyName ?? "?";
                // Long family names are shortened to 20 characters plus "...", so a 25-character
                // name shows as 23 characters.
                if (colName.Length > 20) colName = colName.Substring(0, 20) + "...";

                // With a null column the name shows as "? ()", because the null int? id prints as
                // empty text.
                AnalysisListView.Items.Add(new AnalysisDisplayItem
                {
                    ColumnName = $"{colName} ({(result.Column != null ? RevitApiExtensions.ElementIdToInt(result.Column.Id) : (int?)null)})",
                    TopLevelName = result.TopLevelName ?? "-",
                    BeamCount = result.IntersectingBeams.Count,
                    SplitRatioText = result.CanSplit ? $"{result.SplitRatio:F3}" : "-",
                    StatusMessage = result.StatusMessage
                });
            }
        }

        /// <summary>
        /// Mostrar resultados de ejecución
        /// </summary>
        private void DisplayExecutionResults(ColumnAnalysisResult result)
        {
            ResultPanel.Visibility = Visibility.Visible;

            string displayText = $"Recorte completado:\n" +
                                $" - Columnas cortadas: {result.ColumnasCortadas}\n" +
                                $" - Sin vigas: {result.ColumnasSinVigas}\n" +
                                $" - Errores: {result.ColumnasConError}";

            // Only the first five errors are listed, with a count of the rest, e.g. 8 errors shows
            // five lines plus "... y 3 más".
            if (result.Errores.Count > 0)
            {
                displayText += $"\n\nErrores:";
                foreach (var error in result.Errores.Take(5))
                {
                    displayText += $"\n • {error}";
                }
                if (result.Errores.Count > 5)
                    displayText += $"\n ... y {result.Errores.Count - 5} más";
            }

            if (result.Advertencias.Count > 0)
            {
                displayText += $"\n\nAdvertencias:";
                // Warnings are capped at three lines, and any remaining ones are not counted in
                // the text.
                foreach (var advertencia in result.Advertencias.Take(3))
                {
                    displayText += $"\n • {advertencia}";
                }
            }

            TxtResult.Text = displayText;
        }
        #endregion
    }
}

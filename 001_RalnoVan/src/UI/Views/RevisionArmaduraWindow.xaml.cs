/*
 * Runs the reinforcement scanner with the scope and checks ticked in the window, then shows its
 * findings in the grid with an error and warning summary. The findings list is the shared state:
 * each run of BtnRevisar_Click replaces it, and the view, select and export handlers only read it.
 * The select and export buttons turn on only after a run that found something. The view button
 * waits for a row to be picked. Export writes one semicolon-separated line per finding, in grid
 * order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RalnoVan.Helpers;
using RalnoVan.Localization;
using Microsoft.Win32;
using ScanAlcance = RalnoVan.Core.RebarReviewScanner.Alcance;
using ScanHallazgo = RalnoVan.Core.RebarReviewScanner.Hallazgo;
using ScanResult = RalnoVan.Core.RebarReviewScanner.Resultado;

namespace RalnoVan.UI.Views;

public partial class RevisionArmaduraWindow : Window
{
    private readonly UIDocument _uidoc;
    /// <summary>
    /// Starts empty and is replaced only by a successful scan. A failed run leaves the previous
    /// list, grid and buttons as they were.
    /// </summary>
    private List<ScanHallazgo> _hallazgos = new();

    public RevisionArmaduraWindow(UIDocument uidoc)
    {
        InitializeComponent();
        WindowConfigService.Attach(this);
        _uidoc = uidoc;
        LblResumen.Text = Lang.Get("Rev_Ready");
        Loaded += (_, _) => BtnRevisar.Focus();
    }

    private void BtnRevisar_Click(object sender, RoutedEventArgs e)
    {
        // The scope is chosen in this order: Modelo, then Seleccion, then Vista. Vista is the
        // fallback whenever neither of the other two radio buttons is checked.
        var opciones = new ScanResult.Opciones
        {
            Alcance = RbModelo.IsChecked == true ? ScanAlcance.Modelo
                       : RbSeleccion.IsChecked == true ? ScanAlcance.Seleccion
                       : ScanAlcance.Vista,
            Recubrimiento = ChkCover.IsChecked == true,
            Estribos = ChkStirrups.IsChecked == true,
            Cuantia = ChkRatio.IsChecked == true,
            Espaciamiento = ChkSpacing.IsChecked == true,
            SinArmadura = ChkNoRebar.IsChecked == true,
        };

        // The selection is read for every scope, because it is always passed to Ejecutar. If
        // reading it throws, an empty list is used, and a Seleccion scan then stops at the check
        // below.
        ICollection<ElementId> seleccion;
        try { seleccion = _uidoc.Selection.GetElementIds(); }
        catch (Exception ex) { Log.Debug($"RevisionArmaduraWindow: {ex.GetType().Name}: {ex.Message}"); seleccion = new List<ElementId>(); }

        // Returns before scanning, so the grid still holds the findings of any earlier run.
        if (opciones.Alcance == ScanAlcance.Seleccion && seleccion.Count == 0)
        {
            LblResumen.Text = Lang.Get("Rev_NoSelection");
            return;
        }

        var analisis = new ScanResult(_uidoc.Document, opciones);
        // The overlay is disposed when the using block ends, including on the early return after a
        // scan error.
        using (BusyOverlay.Show(Lang.Get("Busy_Working")))
        {
            try { _hallazgos = analisis.Ejecutar(seleccion); }
            catch (Exception ex)
            {
                Log.Error("RevisionArmadura fallo", ex);
                LblResumen.Text = ex.Message;
                return;
            }
        }

        // Severidad is filled here, in the interface language, before binding. Both the grid's
        // first column and the export read it.
        foreach (var hallazgo in _hallazgos)
            hallazgo.Severidad = hallazgo.EsError ? Lang.Get("Rev_Error") : Lang.Get("Rev_Warning");

        // Clearing ItemsSource first makes the grid rebuild its rows from the plain List. That
        // list raises no change notifications.
        DgHallazgos.ItemsSource = null;
        DgHallazgos.ItemsSource = _hallazgos;

        var errores = _hallazgos.Count(h => h.EsError);
        var avisos = _hallazgos.Count - errores;
        // Worked example: 3 findings with 1 EsError gives errores = 1 and avisos = 2, shown with
        // analisis.Revisados. With no findings, the clean message is shown with the checked count
        // only.
        LblResumen.Text = _hallazgos.Count == 0
            ? string.Format(Lang.Get("Rev_Clean"), analisis.Revisados)
            : string.Format(Lang.Get("Rev_Found"), errores, avisos, analisis.Revisados);

        BtnSeleccionar.IsEnabled = _hallazgos.Count > 0;
        BtnExportar.IsEnabled = _hallazgos.Count > 0;
        // The rows were just replaced, so no row is picked yet. SelectionChanged turns this button
        // back on.
        BtnVer.IsEnabled = false;

        Log.Info($"RevisionArmadura: {errores} error(es), {avisos} aviso(s) en {analisis.Revisados} elemento(s)");
    }

    private void DgHallazgos_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        BtnVer.IsEnabled = DgHallazgos.SelectedItem is ScanHallazgo;
    }

    private void DgHallazgos_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e) => Ver();

    private void BtnVer_Click(object sender, RoutedEventArgs e) => Ver();

    /// <summary>
    /// Selects and shows the element of the picked row, whether reached by double-click or by the
    /// button. With no row picked it does nothing, and failures are only logged.
    /// </summary>
    private void Ver()
    {
        if (DgHallazgos.SelectedItem is not ScanHallazgo hallazgo) return;
        try
        {
            _uidoc.Selection.SetElementIds(new List<ElementId> { hallazgo.Id });
            _uidoc.ShowElements(hallazgo.Id);
        }
        catch (Exception ex) { Log.Debug($"RevisionArmaduraWindow.Ver: {ex.GetType().Name}: {ex.Message}"); }
    }

    /// <summary>
    /// Several findings can share one element. Each Id is added once, so findings on ids 5, 5 and 9
    /// select {5, 9}.
    /// </summary>
    private void BtnSeleccionar_Click(object sender, RoutedEventArgs e)
    {
        var ids = new List<ElementId>();
        foreach (var hallazgo in _hallazgos)
            if (!ids.Contains(hallazgo.Id)) ids.Add(hallazgo.Id);
        try { _uidoc.Selection.SetElementIds(ids); }
        catch (Exception ex) { Log.Debug($"RevisionArmaduraWindow.Seleccionar: {ex.GetType().Name}: {ex.Message}"); }
    }

    /// <summary>
    /// Cancelling the dialog returns before anything is built. The header uses localized column
    /// names in the same order as the row fields.
    /// </summary>
    private void BtnExportar_Click(object sender, RoutedEventArgs e)
    {
        var dialogo = new SaveFileDialog
        {
            Filter = Lang.Get("Filtro_Csv"),
            FileName = "RevisionArmadura.csv",
            Title = Lang.Get("Rev_Export"),
        };
        if (dialogo.ShowDialog() != true) return;

        var builder = new StringBuilder();
        builder.AppendLine(string.Join(";", new[]
        {
            Lang.Get("Rev_ColLevel"), Lang.Get("Rev_ColElement"), Lang.Get("Rev_ColWhere"),
            Lang.Get("Rev_ColRule"), Lang.Get("Rev_ColDetail"), Lang.Get("Rev_ColNorm"),
        }));
        foreach (var hallazgo in _hallazgos)
        {
            builder.AppendLine(string.Join(";", new[]
            {
                Limpio(hallazgo.Severidad), Limpio(hallazgo.Elemento), Limpio(hallazgo.Ubicacion),
                Limpio(hallazgo.Regla), Limpio(hallazgo.Detalle), Limpio(hallazgo.Norma),
            }));
        }

        try
        {
            // UTF8Encoding(true) writes a byte order mark so spreadsheet programs read accented
            // text as UTF-8. Write errors are logged and shown instead of thrown.
            File.WriteAllText(dialogo.FileName, builder.ToString(), new UTF8Encoding(true));
            EvvilinDialog.Show(Lang.Get("Rev_Title"), string.Format(Lang.Get("Rev_Exported"), dialogo.FileName));
        }
        catch (Exception ex)
        {
            Log.Error("RevisionArmadura exportar fallo", ex);
            EvvilinDialog.Show(Lang.Get("Rev_Title"), ex.Message);
        }
    }

    // La separacion ';' de la plantilla regional no recibe valores con ';'.
    private static string Limpio(string valor) => (valor ?? string.Empty).Replace(';', ',');

    private void BtnCerrar_Click(object sender, RoutedEventArgs e) => Close();
}

/*
 * Builds one row per open document that is not linked, is not flagged by
 * TabColoringRunner.EsProyectoExterno and has a non-empty key, and seeds each row's colour from
 * TabColoringRunner.ColorPara and both style combos from the saved styles. Swatch clicks, Quitar
 * and Automático change only the in-memory rows. Nothing is stored until Aplicar or Restablecer
 * call Guardar, which writes the key-to-hex map, the automatic flag and both styles through
 * StyleStore.SaveStyles. Aplicar then runs TabColoringRunner.AplicarColores and reports the count,
 * while Restablecer clears every row and calls ThemeApplier.ResetTheme.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using MelmeBex.Localization;
using ContractDocuments;
using Finishes;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
namespace MelmeBex.UI.Views;

/// <summary>Personalización de las pestañas de Revit.</summary>
public partial class TabColoringWindow
{
    /// <summary>
    /// Filled only in the constructor, so documents opened while the window is showing get no row.
    /// </summary>
    private readonly List<DocItem> _docs = [];

    /// <summary>Paleta de estilos de borde, en el orden de los combos.</summary>
    private readonly BorderStyle[] _estilos = [BorderStyle.Relleno, BorderStyle.BordeFino, BorderStyle.BordeMedio, BorderStyle.BordeGrueso];
    private readonly UIApplication _uiApp;
    /// <summary>
    /// Saved together with the styles; it starts from StyleStore.HasCustomStyle on the stored data,
    /// Automático sets it true and Restablecer sets it false.
    /// </summary>
    private bool _asignarAuto;

    public TabColoringWindow(UIApplication uiApp)
    {
        InitializeComponent();
        _uiApp = uiApp;

        var guardado = StyleStore.LoadStyles();
        _asignarAuto = StyleStore.HasCustomStyle(guardado);

        foreach (Document doc in uiApp.Application.Documents)
        {
            // A row is added only with a non-empty key, because Key becomes the dictionary key
            // when Guardar saves.
            if (doc is null || doc.IsLinked || TabColoringRunner.EsProyectoExterno(doc)) continue;
            var key = TabColoringRunner.ClaveDoc(doc);
            if (key.Length == 0) continue;
            _docs.Add(new DocItem
            {
                Title = SafeTitle(doc),
                Key = key,
                Hex = TabColoringRunner.ColorPara(key)
            });
        }

        // The labels follow the order of _estilos, so a combo's SelectedIndex is also the index
        // into _estilos.
        string[] tipos = [Lang.Get("Util_TAB_Relleno"), Lang.Get("Util_TAB_BordeFino"),
            Lang.Get("Util_TAB_BordeMedio"), Lang.Get("Util_TAB_BordeGrueso")];
        CmbProyecto.ItemsSource = tipos;
        CmbFamilia.ItemsSource = tipos;
        // A saved style missing from _estilos gives IndexOf -1, leaving the combo blank until
        // Guardar maps it to index 0.
        CmbProyecto.SelectedIndex = Array.IndexOf(_estilos, StyleStore.GetFillStyle(guardado));
        CmbFamilia.SelectedIndex = Array.IndexOf(_estilos, StyleStore.GetBorderStyle(guardado));
        LstDocs.ItemsSource = _docs;
    }

    private static string SafeTitle(Document d)
    {
        // Reading Title can throw a Revit ApplicationException; both that and a blank title yield
        // the localized no-title text.
        try
        {
            return string.IsNullOrWhiteSpace(d.Title) ? Lang.Get("Util_TAB_SinTitulo") : d.Title;
        }
        catch (Autodesk.Revit.Exceptions.ApplicationException)
        {
            return Lang.Get("Util_TAB_SinTitulo");
        }
    }

    private void Guardar()
    {
        // Rows without a colour are included with an empty hex, and Math.Max turns an unselected
        // combo (-1) into Relleno.
        StyleStore.SaveStyles(
            _docs.ToDictionary(d => d.Key, d => d.Hex),
            _asignarAuto,
            _estilos[Math.Max(0, CmbProyecto.SelectedIndex)],
            _estilos[Math.Max(0, CmbFamilia.SelectedIndex)]);
    }

    private void Muestra_Click(object sender, MouseButtonEventArgs e)
    {
        // The swatch's DataContext is the DocItem of the clicked row.
        if (sender is not FrameworkElement { DataContext: DocItem item }) return;
        // El propio color asignado se preselecciona en la ventana de color
        var picker = new ColorPickerWindow(item.Title, item.Hex) { Owner = this };
        // Cancelling the picker leaves the colour as it was; marking the event handled stops the
        // mouse-up from bubbling further.
        if (picker.ShowDialog() == true) item.Hex = picker.HexElegido;
        e.Handled = true;
    }

    private void Quitar_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: DocItem item }) return;
        // Only the row is cleared; the tab itself keeps its colour until Aplicar saves and
        // repaints.
        item.Hex = "";
    }

    private void BtnAuto_Click(object sender, RoutedEventArgs e)
    {
        _asignarAuto = true;
        // ColorAutomatico depends only on the key, and it overwrites every row, including colours
        // picked by hand.
        foreach (var d in _docs) d.Hex = TabColoringRunner.ColorAutomatico(d.Key);
    }

    private void BtnApply_Click(object sender, RoutedEventArgs e)
    {
        using (BusyIndicator.Begin2(Lang.Get("Busy_Working"), ""))
        {
            // Saving comes first; AplicarColores receives only the application, not these rows.
            Guardar();
            var pintadas = TabColoringRunner.AplicarColores(_uiApp);
            // No coloured row gives the reset message, coloured rows with zero tabs painted give
            // the no-tabs message, and otherwise the count is formatted in, e.g. 3 painted tabs.
            if (!_docs.Any(d => d.TieneColor)) TaskDialog.Show(Title, Lang.Get("Util_TAB_ResetDone"));
            else if (pintadas == 0) TaskDialog.Show(Title, Lang.Get("Util_TAB_NoTabs"));
            else TaskDialog.Show(Title, string.Format(Lang.Get("Util_TAB_Done"), pintadas));
        }
    }

    /// <summary>Quita cualquier color, personalizado o automático.</summary>
    private void BtnReset_Click(object sender, RoutedEventArgs e)
    {
        using (BusyIndicator.Begin2(Lang.Get("Busy_Working"), ""))
        {
            // Flag and rows are cleared before saving, so the stored state matches the reset
            // theme.
            _asignarAuto = false;
            foreach (var d in _docs) d.Hex = "";
            Guardar();
            ThemeApplier.ResetTheme(_uiApp);
            TaskDialog.Show(Title, Lang.Get("Util_TAB_ResetDone"));
        }
    }

    private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        try
        {
            // DragMove throws InvalidOperationException unless the left button is down; it is
            // logged and ignored.
            DragMove();
        }
        catch (InvalidOperationException ex)
        {
            Diagnostics2.ErrorLogger.LogException("MelmeBex", "TabColoringWindow.TitleBar_MouseLeftButtonDown", ex);
        }
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    /// <summary>Fila de un proyecto con su color.</summary>
    public sealed class DocItem : INotifyPropertyChanged
    {
        /// <summary>
        /// Never null: the Hex setter maps null to an empty string, which means no colour.
        /// </summary>
        private string _hex = "";
        public string Title { get; set; } = "";
        public string Key { get; set; } = "";

        public string Hex
        {
            get => _hex;
            set
            {
                _hex = value ?? "";
                Raise(nameof(Hex));
                // TieneColor, ColorName and Swatch are derived from _hex, so without these events
                // the Quitar button and the swatch would not refresh.
                Raise(nameof(TieneColor));
                Raise(nameof(ColorName));
                Raise(nameof(Swatch));
            }
        }

        public bool TieneColor => _hex.Length > 0;

        public string ColorName => _hex.Length == 0
            ? Lang.Get("Util_TAB_SinColor")
            : TabColoringRunner.Paleta.FirstOrDefault(p => string.Equals(p.Color, _hex, StringComparison.OrdinalIgnoreCase)).Name
              ?? _hex;

        public Brush Swatch
        {
            get
            {
                if (_hex.Length == 0) return Brushes.Transparent;
                try
                {
                    var b = new SolidColorBrush((System.Windows.Media.Color)ColorConverter.ConvertFromString(_hex)!);
                    // A new brush is built on each read and frozen, so it is read-only and can be
                    // shared without change tracking.
                    b.Freeze();
                    return b;
                }
                catch (FormatException)
                {
                    // Color guardado irreconocible: se muestra como transparente
                    return Brushes.Transparent;
                }
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        private void Raise(string n)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
        }
    }
}

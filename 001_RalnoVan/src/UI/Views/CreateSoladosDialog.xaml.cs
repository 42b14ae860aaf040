/*
 * Shows the project's floor types in a combo, with the first preselected, and an offset box
 * starting at "0". Cancel closes without creating anything; Create checks both fields and sets
 * SelectedFloorType and OffsetMm, which the caller reads once the dialog closes.
 */
namespace RalnoVan.UI.Views;

using System.Collections.Generic;
using System.Windows;
using RalnoVan.Localization;
using Autodesk.Revit.DB;


/// <summary>
/// Diálogo minimo para crear una nueva losa: el usuario elige el tipo de suelo
/// de los disponibles en el proyecto y opcionalmente ajusta el desplazamiento.
/// </summary>
public partial class CreateSoladosDialog : Window
{
    /// <summary>
    /// Tipo de suelo elegido por el usuario, o null si no se ha confirmado.
    /// </summary>
    public FloorType? SelectedFloorType { get; private set; }

    /// <summary>
    /// Desplazamiento respecto del nivel elegido.
    /// </summary>
    public double OffsetMm { get; private set; }

    /// <summary>
    /// Construye el diálogo con la lista de tipos de suelo disponibles.
    /// </summary>
    /// <param name="floorTypes">Tipos de suelo del proyecto.</param>
    public CreateSoladosDialog(List<FloorType> floorTypes)
    {
        InitializeComponent();
        CmbFloorType.ItemsSource = floorTypes;
        // With an empty list, index -1 leaves the combo blank rather than pointing at an item that
        // does not exist.
        CmbFloorType.SelectedIndex = floorTypes.Count > 0 ? 0 : -1;
    }

    /// <summary>
    /// Valida el tipo y el desplazamiento (coma o punto decimal) y confirma; un dato inválido deja
    /// el diálogo abierto con un aviso.
    /// </summary>
    private void BtnCreate_Click(object sender, RoutedEventArgs e)
    {
        if (CmbFloorType.SelectedItem is not FloorType tipo)
        { EvvilinDialog.Show(Title, Lang.Get("Solados_SelectFloorType")); return; }
        if (!double.TryParse(TxtOffset.Text.Replace(',', '.'), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var offsetMm))
        { EvvilinDialog.Show(Title, Lang.Get("Solados_InvalidOffset")); return; }
        SelectedFloorType = tipo;
        OffsetMm = offsetMm;
        DialogResult = true;
    }

    /// <summary>Cancela y cierra el diálogo sin crear ningún suelo.</summary>
    private void BtnCancel_Click(object sender, RoutedEventArgs e) => Close();
}

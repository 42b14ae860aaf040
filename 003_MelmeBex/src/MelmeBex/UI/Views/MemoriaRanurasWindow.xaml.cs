/*
 * Lets the user pick a named memory slot from a store to save, append or restore. The constructor
 * localizes the labels, fills the grid through Recargar and, except in restore mode, prefills the
 * name box. After that, grid selection drives the name box and the button states. Aceptar
 * normalizes the chosen name into RanuraElegida and closes with a true dialog result, so callers
 * should read RanuraElegida only after ShowDialog returns true.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;
using MelmeBex.Localization;
using Diagnostics2;
using ViewTemplateDefaults;

namespace MelmeBex.UI.Views;

public partial class MemoriaRanurasWindow : Window
{
public sealed class FilaRanura
{
public string Nombre { get; set; } = string.Empty;

public int Cantidad { get; set; }

public string Fecha { get; set; } = string.Empty;
}

private readonly IMemorySlotStore _almacen;

private readonly ModoRanura _modo;

private readonly ObservableCollection<FilaRanura> _filas = new ObservableCollection<FilaRanura>();

public string RanuraElegida { get; private set; } = string.Empty;

public MemoriaRanurasWindow(IMemorySlotStore almacen, ModoRanura modo)
{
InitializeComponent();
_almacen = almacen;
_modo = modo;
TxtTitle.Text = Lang.Get((modo != ModoRanura.Guardar) ? ((modo == ModoRanura.Anadir) ? "Util_MEM_Append" : "Util_MEM_Read") : "Util_MEM_Write");
ColNombre.Header = Lang.Get("Util_MEM_ColNombre");
ColCantidad.Header = Lang.Get("Util_MEM_ColCantidad");
ColFecha.Header = Lang.Get("Util_MEM_ColFecha");
LblNombre.Text = Lang.Get("Util_MEM_Nombre");
BtnBorrar.Content = Lang.Get("Util_MEM_Borrar");
BtnAceptar.Content = Lang.Get((modo == ModoRanura.Leer) ? "Util_MEM_Restaurar" : "Util_MEM_Guardar");
LblNombre.Visibility = ((modo == ModoRanura.Leer) ? Visibility.Collapsed : Visibility.Visible);
TxtNombre.Visibility = LblNombre.Visibility;
Tabla.ItemsSource = _filas;
Recargar();
if (modo != ModoRanura.Leer)
{
// Proposes the first listed slot, so saving overwrites it unless the name is edited; with no
// slots, the store's next free slot name is offered.
TxtNombre.Text = ((_filas.Count > 0) ? _filas[0].Nombre : SlotNaming.NextFreeSlot(_almacen));
}
base.Loaded += (object _, RoutedEventArgs _) =>
{
if (modo == ModoRanura.Leer)
{
Tabla.Focus();
}
else
{
TxtNombre.Focus();
TxtNombre.SelectAll();
}
};
}

private void Recargar()
{
_filas.Clear();
foreach (Snapshot item in SlotNaming.ListAll(_almacen))
{
// An unset saved date (default DateTime) shows as a dash rather than a formatted date.
_filas.Add(new FilaRanura
{
Nombre = item.Nombre,
Cantidad = item.Cantidad,
Fecha = ((item.Guardada != default(DateTime)) ? item.Guardada.ToLocalTime().ToString("g", System.Globalization.CultureInfo.CurrentCulture) : "—")
});
}
if (_filas.Count > 0)
{
Tabla.SelectedIndex = 0;
}
// Restore mode can accept only when at least one slot exists; save and append stay enabled even
// with an empty list.
BtnAceptar.IsEnabled = _modo != ModoRanura.Leer || _filas.Count > 0;
}

private void Aceptar()
{
string nombre = ((_modo != ModoRanura.Leer) ? TxtNombre.Text : ((Tabla.SelectedItem as FilaRanura)?.Nombre ?? string.Empty));
// Only restore mode refuses an empty name; in save and append, empty text is still normalized and
// accepted.
if (!(_modo == ModoRanura.Leer && string.IsNullOrEmpty(nombre)))
{
RanuraElegida = SlotNaming.NormalizeName(nombre);
base.DialogResult = true;
Close();
}
}

private void BtnAceptar_Click(object sender, RoutedEventArgs e)
{
Aceptar();
}

private void BtnCancelar_Click(object sender, RoutedEventArgs e)
{
base.DialogResult = false;
Close();
}

private void BtnBorrar_Click(object sender, RoutedEventArgs e)
{
FilaRanura? filaRanura = Tabla.SelectedItem as FilaRanura;
if (filaRanura != null)
{
SlotNaming.Delete(_almacen, filaRanura.Nombre);
Recargar();
}
}

private void Tabla_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
{
FilaRanura? filaRanura = Tabla.SelectedItem as FilaRanura;
BtnBorrar.IsEnabled = filaRanura != null;
// In save or append mode, selecting a row copies its name into the box, targeting that slot.
if (filaRanura != null && _modo != ModoRanura.Leer)
{
TxtNombre.Text = filaRanura.Nombre;
}
if (_modo == ModoRanura.Leer)
{
BtnAceptar.IsEnabled = filaRanura != null;
}
}

private void Tabla_MouseDoubleClick(object sender, MouseButtonEventArgs e)
{
if (Tabla.SelectedItem is FilaRanura)
{
Aceptar();
}
}

private void TxtNombre_KeyDown(object sender, KeyEventArgs e)
{
if (e.Key == Key.Return)
{
Aceptar();
}
}

private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
{
// DragMove throws when the left button is no longer pressed; the exception is logged and the drag
// is skipped.
try
{
DragMove();
}
catch (Exception ex)
{
ErrorLogger.LogException("Views", "MemoriaRanurasWindow.TitleBar_MouseLeftButtonDown", ex);
}
}
}

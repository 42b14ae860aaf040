/*
 * Toggle button that links one view to the shared panel of its host window. On load it finds the
 * window, gets its panel, mirrors the panel's open state onto the button and registers as a
 * source. On unload it unsubscribes and releases that source. Chips and the title are republished
 * whenever they change, but only while the control is loaded and connected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace MelmeBex.UI.Views.Metrados;

/// <summary>
/// Botón que abre el panel de resumen de su ventana propietaria y le publica los chips.
/// </summary>
public partial class ResumenChips
{
    private PanelResumenWindow? _panel;
    private bool _sincronizando;
    /// <summary>
    /// Kept so chips given before load are published by Conectar.
    /// </summary>
    private List<ChipResumen> _chips = new();

    public ResumenChips()
    {
        InitializeComponent();
        Loaded += (s, e) => Conectar();
        Unloaded += (s, e) => Desconectar();
    }

    public string Titulo
    {
        get => (string)GetValue(TituloProperty);
        set => SetValue(TituloProperty, value);
    }
    /// <summary>
    /// Changing the title republishes the whole chip list.
    /// </summary>
    public static readonly DependencyProperty TituloProperty =
        DependencyProperty.Register(nameof(Titulo), typeof(string), typeof(ResumenChips),
            new PropertyMetadata("", (d, e) => ((ResumenChips)d).Publicar()));

    public event Action<ChipResumen>? ChipPulsado;

    public void Mostrar(IEnumerable<ChipResumen> chips)
    {
        _chips = chips.ToList();
        // Each chip's accent is looked up by AcentoClave in the resources reachable from this
        // control, falling back to SteelBlue when the key is missing or the resource is not a
        // brush.
        foreach (var c in _chips)
            c.Acento = TryFindResource(c.AcentoClave) as System.Windows.Media.Brush
                ?? System.Windows.Media.Brushes.SteelBlue;
        Publicar();
    }

    private void Conectar()
    {
        // La ventana que aloja el control es la referencia estable para el panel.
        var duenio = Window.GetWindow(this);
        // With no host window there is no panel, and Publicar does nothing until Boton_Checked
        // tries again.
        if (duenio == null) return;
        _panel = PanelResumenWindow.Para(duenio);
        // Removing before adding keeps a repeated Loaded from subscribing twice.
        _panel.AbiertoCambiado -= Sincronizar;
        _panel.AbiertoCambiado += Sincronizar;
        Sincronizar(_panel.Abierto);
        Publicar();
        // Chips are published before Reanudar, so a panel that reappears already shows this view's
        // chips.
        _panel.Reanudar();
    }

    private void Desconectar()
    {
        if (_panel == null) return;
        _panel.AbiertoCambiado -= Sincronizar;
        _panel.Suspender();
    }

    private void Sincronizar(bool abierto)
    {
        // Stops the Checked and Unchecked handlers from calling Abrir or Cerrar when the button
        // only mirrors the panel.
        _sincronizando = true;
        Boton.IsChecked = abierto;
        _sincronizando = false;
    }

    private void Publicar()
    {
        // The panel is shared by every control in the window, so the last one to publish replaces
        // its rows and callback.
        if (_panel != null && IsLoaded)
            _panel.Mostrar(Titulo, _chips, chip => ChipPulsado?.Invoke(chip));
    }

    private void Boton_Checked(object sender, RoutedEventArgs e)
    {
        if (_sincronizando) return;
        if (_panel == null) Conectar();
        Publicar();
        // Conectar may still leave the panel null when there is no window, and then nothing opens.
        _panel?.Abrir();
    }

    private void Boton_Unchecked(object sender, RoutedEventArgs e)
    {
        if (_sincronizando) return;
        _panel?.Cerrar();
    }
}

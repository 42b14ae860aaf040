/*
 * Keeps one side panel per owner window, created on first request and held in a weak table tied to
 * that window's lifetime. Mostrar replaces the rows and the click callback. Abrir and Cerrar
 * record whether the user wants the panel open and raise AbiertoCambiado. Reanudar and Suspender
 * count the views currently using the panel and show or hide it without changing that choice.
 * Moving, resizing or changing the state of the owner re-anchors the panel, and closing the panel
 * only hides it until the owner itself closes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using Diagnostics2;

namespace MelmeBex.UI.Views.Metrados;

/// <summary>
/// Panel auxiliar de resumen anclado junto a la ventana que lo abre.
/// </summary>
public partial class PanelResumenWindow
{
    /// <summary>
    /// Devuelve el panel de la ventana propietaria y lo crea la primera vez.
    /// </summary>
    public static PanelResumenWindow Para(Window duenio) => Paneles.GetValue(duenio, d => new PanelResumenWindow(d));
    // Una entrada por ventana propietaria, ligada a su ciclo de vida.
    private static readonly ConditionalWeakTable<Window, PanelResumenWindow> Paneles = new();

    private readonly Window _duenio;
    /// <summary>
    /// Replaced on every Mostrar call, so clicks only reach the most recently published callback.
    /// </summary>
    private Action<ChipResumen>? _alPulsar;
    /// <summary>
    /// Once true, OnClosing lets the window really close and Reanudar no longer shows it.
    /// </summary>
    private bool _duenioCerrado;
    /// <summary>
    /// Reanudar calls minus Suspender calls, never below zero; the panel is hidden only when this
    /// reaches zero.
    /// </summary>
    private int _fuentes;

    /// <summary>
    /// Indica si el usuario quiere el panel abierto. Se conserva aunque Suspender
    /// lo haya ocultado por el momento.
    /// </summary>
    public bool Abierto { get; private set; }

    public event Action<bool>? AbiertoCambiado;

    private PanelResumenWindow(Window duenio)
    {
        InitializeComponent();
        _duenio = duenio;
        Owner = duenio;
        duenio.LocationChanged += (s, e) => Acomodar();
        duenio.SizeChanged += (s, e) => Acomodar();
        duenio.StateChanged += (s, e) => Acomodar();
        duenio.Closing += (s, e) => _duenioCerrado = true;
        duenio.Closed += (s, e) =>
        {
            _duenioCerrado = true;
            // The flag is already true, so OnClosing lets this close go through instead of turning
            // it into a hide; a failing close is only logged.
            try { Close(); }
            catch (InvalidOperationException ex) { ErrorLogger.LogException("Metrados", "PanelResumenWindow.Cerrar", ex); }
        };
    }

    public void Mostrar(string titulo, IReadOnlyList<ChipResumen> chips, Action<ChipResumen>? alPulsar)
    {
        TxtTitulo.Text = titulo;
        _alPulsar = alPulsar;
        var filas = new List<FilaPanelResumen>();
        foreach (var c in chips)
        {
            // A chip that starts a group with a non-blank title gets an upper-cased header row
            // before it, for example chips A(start, "Muros"), B, C(start, "") give the rows MUROS,
            // A, B, C.
            if (c.InicioGrupo && !string.IsNullOrWhiteSpace(c.GrupoTitulo))
                filas.Add(new FilaPanelResumen { Encabezado = c.GrupoTitulo.ToUpperInvariant() });
            filas.Add(new FilaPanelResumen { Chip = c });
        }
        Lista.ItemsSource = filas;
    }

    public void Abrir()
    {
        Abierto = true;
        Acomodar();
        // AbiertoCambiado is raised even if the panel was already visible.
        if (!IsVisible) Show();
        AbiertoCambiado?.Invoke(true);
    }

    public void Reanudar()
    {
        _fuentes++;
        // A view that arrives brings the panel back only if the user left it open and the owner is
        // not closing.
        if (Abierto && !IsVisible && !_duenioCerrado)
        {
            Acomodar();
            Show();
        }
    }

    /// <summary>
    /// Libera una fuente. El ocultado se difiere: si otra fuente se reanuda en la
    /// misma pasada, el panel sigue visible.
    /// </summary>
    public void Suspender()
    {
        _fuentes = Math.Max(0, _fuentes - 1);
        // The count is read when the deferred check runs, so unload then load in one pass goes 1,
        // 0, 1 and the panel stays visible.
        Dispatcher.BeginInvoke(new Action(() => { if (_fuentes == 0 && IsVisible) Hide(); }),
            System.Windows.Threading.DispatcherPriority.Background);
    }

    public void Cerrar()
    {
        // Unlike Suspender, this clears the user's choice, so Reanudar will not show the panel
        // again.
        Abierto = false;
        Hide();
        AbiertoCambiado?.Invoke(false);
    }

    private void Acomodar()
    {
        if (!Abierto) return;
        // Solo se protege el acomodo geométrico junto a la ventana propietaria.
        try { AnclaLateral.Junto(this, _duenio); }
        catch (Exception ex) { ErrorLogger.LogException("Metrados", "PanelResumenWindow.Acomodar", ex); }
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        if (!_duenioCerrado)
        {
            // Mientras viva la ventana propietaria, cerrar solo oculta el panel.
            e.Cancel = true;
            // Cerrar also raises AbiertoCambiado(false), so connected toggle buttons uncheck.
            Cerrar();
        }
        base.OnClosing(e);
    }

    private void Fila_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Header rows have a null Chip and are ignored here.
        if (sender is not FrameworkElement fe || fe.DataContext is not FilaPanelResumen { Chip: { } chip }) return;
        _alPulsar?.Invoke(chip);
    }

    private void BtnCerrar_Click(object sender, RoutedEventArgs e) => Cerrar();

    /// <summary>
    /// Al pulsar la cabecera se lleva la ventana propietaria al frente.
    /// </summary>
    private void Cabecera_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        try { _duenio.Activate(); }
        catch (Exception ex) { ErrorLogger.LogException("Metrados", "PanelResumenWindow.Cabecera", ex); }
    }

}

/*
 * Shows a title, a message and a text box prefilled with valorInicial. Aceptar copies the box into
 * Respuesta and closes with DialogResult true. Cancelar, Escape and the title-bar ✕ close with
 * false and leave Respuesta empty, so callers should read it only after ShowDialog returns true.
 */
using System;
using System.Windows;
using System.Windows.Input;
namespace MelmeBex.UI.Views;

/// <summary>
/// Diálogo modal para solicitar una línea de texto al usuario, con los botones
/// Aceptar/Cancelar.
/// </summary>
public partial class SolicitarTextoWindow
{
    /// <summary>
    /// Texto introducido por el usuario. Cadena vacía si cierra el
    /// diálogo con Cancelar o X.
    /// </summary>
    public string Respuesta { get; private set; } = string.Empty;

    /// <param name="titulo">Título visible en la barra de la ventana.</param>
    /// <param name="mensaje">Texto explicativo mostrado sobre la caja de entrada.</param>
    /// <param name="valorInicial">Valor predefinido en la caja (preselecciona el texto).</param>
    public SolicitarTextoWindow(string titulo, string mensaje, string valorInicial = "")
    {
        InitializeComponent();
        Title = titulo;
        TxtTitulo.Text = titulo;
        TxtMensaje.Text = mensaje;
        TxtValor.Text = valorInicial;

        // Focus and selection run once the window is loaded, so they land on the visible text box.
        Loaded += (_, _) =>
        {
            // El usuario escribe el texto completo reemplazando el valor inicial.
            TxtValor.Focus();
            TxtValor.SelectAll();
        };
    }

    private void BtnAceptar_Click(object sender, RoutedEventArgs e)
    {
        // A null Text still gives an empty Respuesta.
        Respuesta = TxtValor.Text ?? string.Empty;
        // Setting DialogResult closes the modal window and becomes ShowDialog's return value.
        DialogResult = true;
    }

    private void BtnCancelar_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }

    // Window no tiene barra de título propia (WindowStyle="None"): el borde superior la imita
    // y permite arrastrar la ventana.
    private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        try
        {
            // DragMove throws InvalidOperationException unless the left button is pressed; it is
            // logged and the window stays put.
            DragMove();
        }
        catch (InvalidOperationException ex)
        {
            Diagnostics2.ErrorLogger.LogException("Views", "SolicitarTextoWindow.TitleBar", ex);
        }
    }
}

/*
 * Shows a styled modal message or question and reports which button closed it. Show has only the
 * primary button, which closes it. Confirm shows the primary
 * button and, if given, the secondary one, and returns true only when the primary closes the
 * dialog. Elegir also shows the tertiary and cancel buttons and returns the choice pressed. Both
 * hide the busy overlay first and turn any exception into a logged warning with a negative answer.
 */
using System;
using System.Windows;
using RalnoVan.Helpers;

namespace RalnoVan.UI.Views;

/// <summary>
/// Cuadro de pregunta con el estilo de la suite, en lugar del <c>TaskDialog</c> de Revit.
/// <c>Confirm</c> responde sí o no; <c>Elegir</c> ofrece cuatro opciones y devuelve cuál se pulsó.
/// </summary>
public partial class EvvilinDialog : Window
{
    public enum Eleccion { Ninguna, Primaria, Secundaria, Terciaria }

    /// <summary>
    /// Set by every button through Cerrar; Elegir reads it only when the dialog result is true.
    /// </summary>
    private Eleccion _eleccion = Eleccion.Ninguna;

    private EvvilinDialog(string title, string body, string? secondary)
    {
        InitializeComponent();
        Title = title;
        TxtBody.Text = body;
        // A blank secondary label keeps that button collapsed, leaving a one-button dialog.
        if (!string.IsNullOrWhiteSpace(secondary))
        {
            BtnSecondary.Content = secondary;
            BtnSecondary.Visibility = Visibility.Visible;
        }
    }

    /// <summary>Aviso de un solo botón, que cierra el cuadro.</summary>
    public static void Show(string title, string body)
    {
        try
        {
            BusyOverlay.Hide();
            var dlg = new EvvilinDialog(title, body, null) { BtnPrimary = { Content = RalnoVan.Localization.Lang.Get("About_Close") } };
            dlg.ShowRevitDialog();
        }
        catch (Exception ex) { Log.Warn($"{nameof(EvvilinDialog)}.{nameof(Show)}: {ex.Message}"); }
    }

    /// <summary>Pregunta de dos opciones; las etiquetas vienen ya traducidas.</summary>
    public static bool Confirm(string title, string body, string primary, string secondary)
    {
        try
        {
            BusyOverlay.Hide();
            var dlg = new EvvilinDialog(title, body, secondary) { BtnPrimary = { Content = primary } };
            return dlg.ShowRevitDialog() == true;
        }
        catch (Exception ex) { Log.Warn($"{nameof(EvvilinDialog)}.{nameof(Confirm)}: {ex.Message}"); return false; }
    }

    /// <summary>Pregunta de cuatro opciones; devuelve la pulsada, o Ninguna si se cancela.</summary>
    public static Eleccion Elegir(string title, string body, string primary, string secondary,
        string tertiary, string cancel)
    {
        try
        {
            BusyOverlay.Hide();
            var dlg = new EvvilinDialog(title, body, secondary) { BtnPrimary = { Content = primary } };
            dlg.BtnTertiary.Content = tertiary;
            dlg.BtnTertiary.Visibility = Visibility.Visible;
            dlg.BtnCancelar.Content = cancel;
            dlg.BtnCancelar.Visibility = Visibility.Visible;
            dlg._eleccion = Eleccion.Ninguna;
            // Closing with the window's close box gives no true result, which maps to Ninguna.
            return dlg.ShowRevitDialog() == true ? dlg._eleccion : Eleccion.Ninguna;
        }
        catch (Exception ex) { Log.Warn($"{nameof(EvvilinDialog)}.{nameof(Elegir)}: {ex.Message}"); return Eleccion.Ninguna; }
    }

    private void BtnPrimary_Click(object sender, RoutedEventArgs e)   => Cerrar(true, Eleccion.Primaria);

    /// <summary>
    /// The result depends on the mode: in Confirm the cancel button is hidden, so this closes with
    /// false and Confirm returns false; in Elegir it closes with true, so Secundaria is returned.
    /// </summary>
    private void BtnSecondary_Click(object sender, RoutedEventArgs e) =>
        Cerrar(BtnCancelar.Visibility == Visibility.Visible, Eleccion.Secundaria);

    private void BtnTertiary_Click(object sender, RoutedEventArgs e)  => Cerrar(true, Eleccion.Terciaria);

    private void BtnCancelar_Click(object sender, RoutedEventArgs e)   => Cerrar(false, Eleccion.Ninguna);

    private void Cerrar(bool resultado, Eleccion eleccion)
    {
        _eleccion = eleccion;
        DialogResult = resultado;
        Close();
    }
}

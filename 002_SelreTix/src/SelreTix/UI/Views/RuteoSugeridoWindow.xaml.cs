/*
 * Previews a suggested conduit route between two endpoints before it is run. The proposal and its
 * segments are kept in _propuesta and _tramos, which the constructor and the reload button refresh
 * through Cargar. The elevation used is the one typed in TxtCota when it parses, otherwise the
 * proposal's computed value. Two frozen brushes are shared by every instance of the window.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Evvilin.Core.Services;
using SelreTix.Helpers;
using App.Layout;

namespace SelreTix.UI.Views;

/// <summary>
/// Ruteo sugerido — prueba rutear entre dos extremos, ver el largo de cada
/// tramo, cambiar la cota y volver a ver, sin tocar nada. Solo cuando el
/// eléctrico confirma se rutea de verdad.
/// </summary>
public partial class RuteoSugeridoWindow : Window
{
    /// <summary>
    /// Static and frozen, so one immutable brush serves all rows and windows.
    /// </summary>
    private static readonly System.Windows.Media.Brush Verde = Congelar("#22B14C");
    private static readonly System.Windows.Media.Brush Ambar = Congelar("#FF9500");

    private readonly UIApplication _uiApp;
    private readonly Document? _doc;

    /// <summary>
    /// Starts as an empty analysis so Cota can fall back to CotaSugeridaM before any load.
    /// </summary>
    private RouteAnalysis _propuesta = new();
    private List<RouteSegment> _tramos = new();

    public RuteoSugeridoWindow(UIApplication uiApp)
    {
        InitializeComponent();
        WindowConfigService.Attach(this, Array.Empty<string>());

        _uiApp = uiApp;
        // Null when Revit has no active document.
        _doc = uiApp.ActiveUIDocument?.Document;
        Cargar();
    }

    /// <summary>
    /// Cota del recorrido. Si el campo está lleno y válido, ese valor manda.
    /// Si no, la que se calculó.
    /// </summary>
    private double Cota =>
        double.TryParse(TxtCota.Text, NumberStyles.Any, CultureInfo.CurrentCulture, out var v)
            ? v
            : _propuesta.CotaSugeridaM;

    /// <summary>Analiza la selección (dos extremos) y propone la cota; el recorrido se calcula aparte.</summary>
    private void Cargar()
    {
        _propuesta = _doc == null ? new RouteAnalysis() : RouteBuilder.AnalyzeSelection(_doc, _uiApp.ActiveUIDocument);
        _tramos = new List<RouteSegment>();
        TxtOrigen.Text = _propuesta.Valida ? _propuesta.NombreA : _propuesta.Motivo;
        TxtDestino.Text = _propuesta.Valida ? _propuesta.NombreB : "—";
        BorderExtremos.BorderBrush = _propuesta.Valida ? Verde : Ambar;
        CmbTipo.ItemsSource = _propuesta.Tipos;
        if (_propuesta.Tipos.Count > 0) CmbTipo.SelectedIndex = 0;
        TxtCota.Text = _propuesta.CotaSugeridaM.ToString("0.00", CultureInfo.CurrentCulture);
        BtnCalcular.IsEnabled = _propuesta.Valida;
        Mostrar();
    }

    private void Mostrar()
    {
        LstTramos.ItemsSource = null;
        LstTramos.ItemsSource = _tramos;
        double total = 0;
        foreach (RouteSegment t in _tramos) total += t.LongitudM;
        TxtTotal.Text = total.ToString("0.00", CultureInfo.CurrentCulture) + " m";
        BtnEjecutar.IsEnabled = _propuesta.Valida && _tramos.Count > 0 && CmbTipo.SelectedItem is TypeOption;
    }

    /// <summary>Recorrido ortogonal entre los dos extremos a la cota de la pantalla.</summary>
    private void BtnCalcular_Click(object sender, RoutedEventArgs e)
    {
        if (!_propuesta.Valida) return;
        _tramos = RouteBuilder.BuildRouteSegments(_propuesta, Cota);
        Mostrar();
    }

    /// <summary>Dibuja el recorrido en una transacción y selecciona lo creado.</summary>
    private void BtnEjecutar_Click(object sender, RoutedEventArgs e)
    {
        if (_doc == null || !(CmbTipo.SelectedItem is TypeOption tipo)) return;
        CreationReport informe;
        using (var t = new Transaction(_doc, SelreTix.Localization.Lang.Get("RuteoSugerido_Title")))
        {
            t.Start();
            informe = RouteBuilder.CreateRoute(_doc, _propuesta, _tramos, tipo.Id);
            t.Commit();
        }
        foreach (string error in informe.Errores) Log.Warn("RuteoSugerido: " + error);
        VentanaRevit.Seleccionar(_uiApp, informe.Creados);
        Cargar();
    }

    private void TitleBar_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e) => BarraTitulo.Arrastrar(this, e);

    private void BtnRecargar_Click(object sender, RoutedEventArgs e) => Cargar();

    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();
    private void MinimizeButton_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
    private void MaximizeButton_Click(object sender, RoutedEventArgs e) => WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;

    //  Auxiliares

    /// <summary>
    /// Congela un pincel de color para reusarlo sin seguir recreando el mismo
    /// estado en cada fila, cada recálculo y cada ventana.
    /// </summary>
    private static System.Windows.Media.Brush Congelar(string hex)
    {
        // ColorConverter parses the hex text into a Color, returned as object and cast.
        var p = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex));
        p.Freeze();
        return p;
    }
}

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

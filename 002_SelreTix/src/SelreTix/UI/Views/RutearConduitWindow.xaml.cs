/*
 * Lays out conduit runs per circuit on the active level for the lighting, outlet or combined scope
 * picked in CmbCategoria. The constructor reads the active document and level, fills the category
 * list without reacting to it, and calls Cargar. Cargar loads the conduit types, picks one that
 * suits the scope through SugerirTipo, reads the circuits by panel and suggests an elevation. A
 * route preview held in _preview is painted and summed by Refrescar, which enables Crear. Changing
 * the scope drops the preview and reloads, since circuits and the suggested type both depend on
 * it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Evvilin.Core.Services;
using CompletenessCheck;
using SelreTix.Helpers;
using SelreTix.UI.Controls;
using Electrical.Catalog;
using Zone = Electrical.Catalog.Zone;

namespace SelreTix.UI.Views;

/// <summary>
/// Ruteo de conduit por circuito en el nivel activo, para iluminación,
/// tomacorrientes o ambos.
/// </summary>
public partial class RutearConduitWindow : Window
{
    private readonly UIApplication _uiApp;
    /// <summary>
    /// Null when Revit has no active document; every loading path checks this first.
    /// </summary>
    private readonly Document? _doc;
    private readonly Level? _nivel;

    private CircuitBundle _lectura = new();
    private List<ElementRef> _tipos = new();
    private List<Zone> _estorbos = new();
    /// <summary>
    /// The initializer is replaced in the constructor by the settings of the current sizing
    /// standard.
    /// </summary>
    private ConduitFillTable _llenado = ConduitFillTable.Create(false);
    /// <summary>
    /// Stays null until a route is calculated; Refrescar does nothing while it is null.
    /// </summary>
    private RouteSet? _preview;
    /// <summary>
    /// True only while the constructor sets the first category, so the selection handler ignores
    /// that change.
    /// </summary>
    private bool _iniciando;

    public RutearConduitWindow(UIApplication uiApp)
    {
        InitializeComponent();
        WindowConfigService.Attach(this, "LstPaneles");

        _uiApp = uiApp;
        _doc = uiApp.ActiveUIDocument?.Document;
        // Read after _doc is set, so the title and level label below can use it.
        _nivel = NivelActivo();

        _llenado = SizingTables.GetUnitSettings(SizingTables.ActiveStandard());
        TxtTitulo.Text = string.Format(SelreTix.Localization.Lang.Get("Con_TituloNivel"), _nivel?.Name ?? "—");
        TxtNivel.Text = _nivel?.Name ?? "—";

        // Setting SelectedIndex raises SelectionChanged; the flag stops the handler there, so
        // Cargar runs once, from the last line of the constructor.
        _iniciando = true;
        CmbCategoria.ItemsSource = new[]
        {
            SelreTix.Localization.Lang.Get("Con_CatIluminacion"),
            SelreTix.Localization.Lang.Get("Con_CatTomas"),
            SelreTix.Localization.Lang.Get("Con_CatAmbas"),
        };
        CmbCategoria.SelectedIndex = 0;
        _iniciando = false;

        Cargar();
    }

    /// <summary>Qué se está ruteando: iluminación, tomas o las dos.</summary>
    private LoadScope Alcance => CmbCategoria.SelectedIndex switch
    {
        1 => LoadScope.Tomacorrientes,
        2 => LoadScope.Ambas,
        _ => LoadScope.Iluminacion,
    };

    /// <summary>Nombre del uso en el idioma activo.</summary>
    private string EtiquetaDe(LoadUsage uso)
        => SelreTix.Localization.Lang.Get(
            uso == LoadUsage.Tomacorrientes ? "Con_CatTomas" : "Con_CatIluminacion");

    /// <summary>Texto del alcance elegido, según el idioma activo.</summary>
    private string EtiquetaAlcance() => Alcance switch
    {
        LoadScope.Tomacorrientes => SelreTix.Localization.Lang.Get("Con_CatTomas"),
        LoadScope.Ambas => SelreTix.Localization.Lang.Get("Con_CatAmbas"),
        _ => SelreTix.Localization.Lang.Get("Con_CatIluminacion"),
    };

    private void Cargar()
    {
        using var _busy = BusyOverlay.Show(SelreTix.Localization.Lang.Get("Busy_Working"));
        if (_doc == null) return;
        _tipos = CircuitSizer.ListarTiposConDuct(_doc);
        CmbTipo.ItemsSource = _tipos;
        // The first type is only a starting choice; SugerirTipo may replace it with the one suited
        // to the scope.
        if (_tipos.Count > 0) CmbTipo.SelectedIndex = 0;
        SugerirTipo();

        // The reading depends on Alcance, so it is redone whenever the category changes.
        _lectura = CircuitSizer.Leer(_doc, _nivel, Alcance);
        LstPaneles.ItemsSource = _lectura.Paneles;

        var caja = CircuitSizer.ExtentsDelNivel(_doc, _nivel);
        // Each load overwrites the elevation box with the suggested value, so a reload discards a
        // typed elevation.
        TxtCota.Text = Numero(CircuitSizer.CotaSugerida(_doc, _nivel, caja));
        // When the table has no named source, a localized label stands in.
        TxtFuente.Text = string.IsNullOrWhiteSpace(_llenado.FuenteTabla)
            ? SelreTix.Localization.Lang.Get("Con_FuentePractica")
            : _llenado.FuenteTabla;
        TxtSueltas.Text = _lectura.Sueltas.Count.ToString(CultureInfo.CurrentCulture);
    }

    /// <summary>
    /// Si el tipo actual no sirve para el alcance elegido, pone el tipo que
    /// corresponde a ese uso.
    /// </summary>
    private void SugerirTipo()
    {
        using var _busy = BusyOverlay.Show(SelreTix.Localization.Lang.Get("Busy_Working"));

        // Con los dos usos no hay un tipo natural que imponer.
        if (Alcance == LoadScope.Ambas) return;

        var uso = Alcance == LoadScope.Tomacorrientes ? LoadUsage.Tomacorrientes : LoadUsage.Iluminacion;

        // Si lo ya elegido sirve, no se toca.
        var actual = TipoActual;
        // A current type whose name fits the use's keywords is kept, so a user's own suitable
        // choice survives reloads.
        if (actual != null && RouteHelper.MatchesKeywords(actual.Nombre, uso)) return;

        // Si no, el tipo que corresponde a ese uso.
        var natural = CircuitSizer.BuscarTipo(_tipos, uso);
        // With no type suited to the use, the selection stays as it was.
        if (natural != null) CmbTipo.SelectedItem = natural;
    }

    private void CmbCategoria_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (_iniciando || _doc == null) return;
        // The preview, canvas, list and counters are cleared so routes calculated for the previous
        // scope cannot be created.
        _preview = null;
        Lienzo.Pintar(null, null);
        LstCircuitos.ItemsSource = null;
        TxtCreables.Text = TxtTroncales.Text = TxtNoRuteados.Text = "0";
        TxtLargo.Text = "—";
        // Stays disabled until Refrescar sees a valid preview again.
        BtnCrear.IsEnabled = false;
        Cargar();
    }

    private ElementRef? TipoActual => CmbTipo.SelectedItem as ElementRef;

    /// <summary>Diámetro del conduit, en mm.</summary>
    private double DiametroMm => LeerDecimal(TxtDiametro.Text, 21.0);

    private int Calibre => LeerEntero(TxtCalibre.Text, 12);

    /// <summary>
    /// With an empty box the elevation is 2.8 m.
    /// </summary>
    private double CotaM => LeerDecimal(TxtCota.Text, 2.8);

    private double CercaniaM => LeerDecimal(TxtCercania.Text, 0.5);

    /// <summary>Lo marcado en la lista. Sin nada marcado, todos.</summary>
    private List<Circuit2> Elegidos()
    {
        var paneles = LstPaneles.SelectedItems.Cast<string>().ToList();
        // With no panel selected, the full circuit list is returned as the same list object, not a
        // copy.
        if (paneles.Count == 0) return _lectura.Circuitos;
        return _lectura.Circuitos.Where(c => paneles.Contains(c.Panel)).ToList();
    }

    private void Refrescar()
    {
        using var _busy = BusyOverlay.Show(SelreTix.Localization.Lang.Get("Busy_Working"));
        if (_preview == null) return;

        Lienzo.Pintar(_preview, _estorbos);

        TxtCreables.Text = _preview.Creables.ToString(CultureInfo.CurrentCulture);
        TxtTroncales.Text = _preview.Agrupados.ToString(CultureInfo.CurrentCulture);
        TxtNoRuteados.Text = _preview.NoRuteados.ToString(CultureInfo.CurrentCulture);
        TxtSueltas.Text = _preview.SinCircuito.Count.ToString(CultureInfo.CurrentCulture);
        TxtLargo.Text = Numero(_preview.LargoTotalM) + " m";

        // El resumen lleva el uso de cada circuito en el idioma activo.
        var resumen = _preview.Summarize();
        // The label is set after Summarize so it follows the active language, not the language at
        // read time.
        foreach (var c in resumen) c.CategoriaTexto = EtiquetaDe(c.Categoria);
        LstCircuitos.ItemsSource = resumen;
        // Both conditions are needed; a valid preview with no conduit type selected cannot be
        // created.
        BtnCrear.IsEnabled = TipoActual != null && _preview.Valido;
    }

    /// <summary>
    /// El tipo de conduit de cada uso que se está ruteando.
    ///
    /// Con un solo uso, ese uso lleva el tipo elegido. Con los dos, cada uso
    /// lleva el tipo que le corresponde, o el elegido si no hay ninguno.
    /// </summary>
    private Dictionary<LoadUsage, ElementRef> TiposPorUso()
    {
        var mapa = new Dictionary<LoadUsage, ElementRef>();
        var elegido = TipoActual;
        // With no type selected the map is empty, whatever the scope.
        if (elegido == null) return mapa;

        foreach (var uso in new[] { LoadUsage.Iluminacion, LoadUsage.Tomacorrientes })
        {
            // Uses outside the current scope get no entry.
            if (!RouteHelper.MatchesUseKind(Alcance, uso)) continue;

            // Example: with scope Ambas and no type suited to outlets, Tomacorrientes gets the
            // selected type while Iluminacion gets its own suited type.
            mapa[uso] = Alcance == LoadScope.Ambas
                ? CircuitSizer.BuscarTipo(_tipos, uso) ?? elegido
                : elegido;
        }
        return mapa;
    }

    /// <summary>Nivel de la vista activa; sin vista con nivel, el nivel más bajo del documento.</summary>
    private Level? NivelActivo()
    {
        if (_doc == null) return null;
        return _doc.ActiveView?.GenLevel
            ?? new FilteredElementCollector(_doc).OfClass(typeof(Level)).Cast<Level>().OrderBy(l => l.Elevation).FirstOrDefault();
    }

    /// <summary>
    /// Traza un tramo por salto de cada circuito elegido, agrupa los cercanos cuando el conduit
    /// admite sus conductores y marca como no ruteados los que chocan con un estorbo.
    /// </summary>
    private void BtnCalcular_Click(object sender, RoutedEventArgs e)
    {
        using var _busy = BusyOverlay.Show(SelreTix.Localization.Lang.Get("Busy_Working"));
        if (_doc == null) return;
        var circuitos = Elegidos();
        if (circuitos.Count == 0)
        {
            MessageBox.Show(string.Format(SelreTix.Localization.Lang.Get("Con_SinCircuitos"), EtiquetaAlcance()), Title);
            return;
        }
        _estorbos = CircuitSizer.Estorbos(_doc, _nivel);
        var capacidad = _llenado.GetWireCount(DiametroMm, Calibre);
        var tramos = RouteHelper.AgruparTramos(
            circuitos.SelectMany(RouteHelper.BuildSegments).ToList(), CercaniaM,
            (ids, conductores) => conductores <= capacidad);
        foreach (var t in tramos)
            t.Estado = EvaluarEstorbo(t) == ObstacleVerdict.Libre ? ObstacleVerdict.Enposicion : ObstacleVerdict.Bloqueado;
        _preview = new RouteSet { Circuitos = circuitos, Tramos = tramos, SinCircuito = _lectura.Sueltas, CotaM = CotaM };
        Refrescar();
    }

    private void BtnCrear_Click(object sender, RoutedEventArgs e)
    {
        if (_doc == null || _preview == null) return;
        if (TipoActual == null) { MessageBox.Show(SelreTix.Localization.Lang.Get("Con_SinTipo"), Title); return; }
        if (_preview.Creables == 0) { MessageBox.Show(SelreTix.Localization.Lang.Get("Con_SinTramos"), Title); return; }
        RouteStatistics stats;
        using (BusyOverlay.Show(SelreTix.Localization.Lang.Get("Busy_Working")))
            stats = CircuitSizer.Crear(_doc, _nivel, _preview, TiposPorUso(), SelreTix.Localization.Lang.Get("Con_Transaccion"));
        if (stats.Fallidos > 0) { MessageBox.Show(SelreTix.Localization.Lang.Get("Con_FalloParcial"), Title); return; }
        var texto = string.Format(SelreTix.Localization.Lang.Get("Con_Creado"), stats.TramosCreados, stats.CodosCreados);
        if (_preview.NoRuteados > 0) texto += "\n" + string.Format(SelreTix.Localization.Lang.Get("Con_ConNoRuteados"), _preview.NoRuteados);
        if (_preview.SinCircuito.Count > 0) texto += "\n" + string.Format(SelreTix.Localization.Lang.Get("Con_ConSueltas"), _preview.SinCircuito.Count);
        MessageBox.Show(texto, Title);
        Close();
    }

    private void TitleBar_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e) => BarraTitulo.Arrastrar(this, e);

    private void BtnRecargar_Click(object sender, RoutedEventArgs e)
    {
        using var _busy = BusyOverlay.Show(SelreTix.Localization.Lang.Get("Busy_Working"));
        Cargar();
    }

    // =========================================================================
    //  Chrome
    // =========================================================================

    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();
    private void MinimizeButton_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
    private void MaximizeButton_Click(object sender, RoutedEventArgs e) => WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;

    // =========================================================================
    //  Utilidades
    // =========================================================================

    private static string Numero(double v) => v.ToString("0.00", CultureInfo.CurrentCulture);

    private static int LeerEntero(string texto, int porDefecto)
        => int.TryParse(texto, NumberStyles.Integer, CultureInfo.CurrentCulture, out var v) ? v : porDefecto;

    private static double LeerDecimal(string texto, double porDefecto)
    {
        // Text the current culture rejects gets a second try with the invariant culture, then the
        // default.
        if (double.TryParse(texto, NumberStyles.Float, CultureInfo.CurrentCulture, out var v)) return v;
        // Y con la coma o el punto al revés — el eléctrico teclea los dos.
        if (double.TryParse(texto, NumberStyles.Float, CultureInfo.InvariantCulture, out v)) return v;
        return porDefecto;
    }

    /// <summary>Si el tramo choca con algún estorbo del plano.</summary>
    private ObstacleVerdict EvaluarEstorbo(Run tramo)
        => string.IsNullOrEmpty(RouteHelper.PrimeraCajaCruzada(tramo, _estorbos))
            ? ObstacleVerdict.Libre
            : ObstacleVerdict.Bloqueado;
}

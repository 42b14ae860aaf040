/*
 * Runs a live panel for drawing a pipe or cable-tray run without closing while drawing. Each
 * button or key only records a request: TeclaPendiente, AlturaPendiente, DeshacerPendiente or
 * Terminado. It then calls GanchoTeclado.SoltarSeleccion to release the current pick, so the
 * drawing code can read HayPendiente and the chosen type, diameter, system and slope from these
 * properties. Selections cascade: changing the family reloads the types, the types reload the
 * diameters, and the diameter sets the minimum slope on Trazo. Refrescar repaints the canvas and
 * counters from Trazo, and the keyboard hook is disposed when the window closes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using App.Layout;
using SelreTix.Helpers;
using SelreTix.Localization;
using SelreTix.UI.Controls;
using Autodesk.Revit.DB;
using DrainVent;
using Electrical.Catalog;
using PipeSizing = DrainVent.PipeSizing;

namespace SelreTix.UI.Views;

/// <summary>
/// Modo vivo para dibujar tubos. La ventana no se cierra mientras se
/// dibuja: cada acción (tecla, cota, deshacer, terminar) suelta la
/// selección en curso para que el dibujo atienda lo pendiente.
///
/// La tecla se lee con un gancho de teclado.
/// </summary>
public partial class ModelarTubosWindow : Window
{
    /// <summary>
    /// View axes used to paint the run and to turn the current heading into a right, left, forward
    /// or back label.
    /// </summary>
    private readonly ViewAxes _vista;
    /// <summary>
    /// Keyboard hook owned by this window and disposed in OnClosed.
    /// </summary>
    private readonly GanchoTeclado _gancho;
    /// <summary>
    /// Document queried for the pipe types, tray types and sizes.
    /// </summary>
    private readonly Document _doc;
    private int _ultimoToque;

    /// <summary>El trazo que van construyendo los tubos.</summary>
    public Route Trazo { get; } = new();

    /// <summary>Se terminó de dibujar.</summary>
    public bool Terminado { get; private set; }

    /// <summary>Cerrar sin colocar esta sesión.</summary>
    public bool Cancelado { get; private set; }

    /// <summary>Tecla de dirección pedida; es lo que despierta el dibujo.</summary>
    public MoveKey? TeclaPendiente { get; private set; }

    /// <summary>Cota pedida en vertical; es lo que despierta el dibujo.</summary>
    public bool AlturaPendiente { get; private set; }

    /// <summary>Quitar el último tramo; despierta el dibujo.</summary>
    public bool DeshacerPendiente { get; private set; }

    /// <summary>Hay algo que atender antes de seguir dibujando.</summary>
    public bool HayPendiente => TeclaPendiente is not null
                                || AlturaPendiente
                                || DeshacerPendiente
                                || Terminado;

    /// <summary>Tipo de tubería o bandeja elegido.</summary>
    public ElementRef? TipoActual => CmbTipo.SelectedItem as ElementRef;

    /// <summary>Diámetro nominal elegido, en milímetros.</summary>
    public double DiametroMm =>
        (CmbDiametro.SelectedItem as PipeSize)?.Mm ?? 0;

    /// <summary>Tubería o bandeja, según la opción elegida.</summary>
    public PipeFamily Familia =>
        CmbFamilia.SelectedIndex == 1 ? PipeFamily.Tuberia : PipeFamily.Bandeja;

    /// <summary>Sistema elegido.</summary>
    public ElementId? SistemaId => (CmbSistema.SelectedItem as NamedChoice)?.Id;

    /// <summary>
    /// Arranca el trazo en el punto de inicio, con los ejes de la vista, y llena niveles,
    /// sistemas, tipos y diámetros; las teclas de flecha llegan por el gancho de teclado.
    /// </summary>
    public ModelarTubosWindow(Document doc, View vista, EquipmentLink inicio)
    {
        InitializeComponent();
        _doc = doc;
        _vista = PipeSizing.EjesDe(vista);
        Trazo.Origen = inicio.Punto;
        _gancho = new GanchoTeclado(tecla => Dispatcher.Invoke(() => EnTecla(tecla)));

        CmbNivel.ItemsSource = PipeSizing.GetLevels(doc);
        CmbSistema.ItemsSource = PipeSizing.GetPipingSystems(doc);
        if (CmbSistema.Items.Count > 0) CmbSistema.SelectedIndex = 0;
        CmbFamilia.SelectedIndex = 1;
        CargarTipos();
        Loaded += (_, _) => Refrescar();
    }

    /// <summary>
    /// Aplica al trazo la tecla pedida y la da por atendida; dos toques de adelante o atrás
    /// seguidos pasan a vertical.
    /// </summary>
    public void AtenderTecla()
    {
        if (TeclaPendiente is not MoveKey tecla) return;
        int ahora = Environment.TickCount;
        RouteMath.ApplyKey(Trazo, tecla, _vista, ahora - _ultimoToque);
        _ultimoToque = ahora;
        TeclaPendiente = null;
        Refrescar();
    }

    /// <summary>Da por atendida la cota pedida y la devuelve (null sin cota ni nivel).</summary>
    public double? AtenderAltura()
    {
        AlturaPendiente = false;
        return CotaPedida();
    }

    /// <summary>Da por atendido el deshacer y quita el último tramo del trazo.</summary>
    public void AtenderDeshacer()
    {
        DeshacerPendiente = false;
        RouteMath.UndoLastSegment(Trazo);
        Refrescar();
    }

    /// <summary>El punto marcado pegado al rumbo del trazo, con su pendiente.</summary>
    public Point3 Pegar(Point3 cursor) => RouteMath.SnapPoint(Trazo, cursor, _vista);

    /// <summary>Repinta tras un tramo nuevo.</summary>
    public void Actualizar() => Refrescar();

    private void TitleBar_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e) => BarraTitulo.Arrastrar(this, e);

    /// <summary>
    /// Fills CmbTipo with pipe or tray types for the current family, selects the first one if there
    /// is any, and then always reloads the diameters. The busy overlays nest, because
    /// CargarDiametros and AjustarPendiente open their own.
    /// </summary>
    private void CargarTipos()
    {
        using (BusyOverlay.Show(Lang.Get("Busy_Working"), ""))
        {
            CmbTipo.ItemsSource = Familia == PipeFamily.Tuberia
                ? PipeSizing.GetPipeTypes(_doc)
                : CircuitSizer.GetTrayTypes(_doc);
            if (CmbTipo.Items.Count > 0) CmbTipo.SelectedIndex = 0;
            CargarDiametros();
        }
    }

    /// <summary>
    /// Loads the sizes for the selected type, or for InvalidElementId when no type is selected. It
    /// selects the size that RouteMath.NearestValue picks around 110 for pipes or 21 for trays.
    /// With an empty list it returns before AjustarPendiente, so the previous slope stays on Trazo.
    /// </summary>
    private void CargarDiametros()
    {
        using (BusyOverlay.Show(Lang.Get("Busy_Working"), ""))
        {
            bool tuberia = Familia == PipeFamily.Tuberia;
            ElementId instalacion = TipoActual?.Id ?? ElementId.InvalidElementId;
            List<PipeSize> lista = tuberia
                ? PipeSizing.GetPipeSizes(_doc, instalacion)
                : PipeSizing.GetSizes(_doc, instalacion);

            CmbDiametro.ItemsSource = lista;
            if (lista.Count == 0) return;

            // 110 mm es el caso más habitual en saneamiento y ventilación.
            double buscado = tuberia ? 110 : 21;
            double[] disponibles = lista.Select(d => d.Mm).ToArray();
            double mm = RouteMath.NearestValue(disponibles, buscado);
            // First matches by exact equality, so it depends on NearestValue returning one of the
            // listed values.
            CmbDiametro.SelectedItem = lista.First(d => d.Mm == mm);
            AjustarPendiente();
        }
    }

    /// <summary>
    /// La pendiente mínima depende del diámetro. Solo tuberías; las
    /// bandejas no tienen pendiente.
    /// </summary>
    private void AjustarPendiente()
    {
        using (BusyOverlay.Show(Lang.Get("Busy_Working"), ""))
        {
            // Trays zero the slope on Trazo but leave TxtPendiente untouched, since its box is
            // hidden for them.
            if (Familia != PipeFamily.Tuberia)
            {
                // Una bandeja no se tiende a pendiente.
                Trazo.PendientePct = 0;
                return;
            }

            double minima = PipeSizing.MinimumSlope(DiametroMm);
            // Setting the text raises TxtPendiente_Cambiada, which stores the value rounded to two
            // decimals. The next line then replaces it with the exact minimum.
            TxtPendiente.Text = minima.ToString("0.00", CultureInfo.CurrentCulture);
            Trazo.PendientePct = minima;
        }
    }

    private void CmbFamilia_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // Selection changes raised before the window has loaded do nothing.
        if (!IsLoaded) return;
        // Una bandeja no tiene pendiente de evacuación que aplicar.
        CajaTuberia.Visibility = Familia == PipeFamily.Tuberia
            ? Visibility.Visible
            : Visibility.Collapsed;
        CargarTipos();
        Refrescar();
    }

    private void TxtPendiente_Cambiada(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        // A blank or unreadable slope sets zero on Trazo as the user types.
        if (!IsLoaded || Familia != PipeFamily.Tuberia) return;

        // Se aplica mientras se escribe.
        Trazo.PendientePct = LeerDecimal(TxtPendiente.Text, 0);
    }

    private void CmbTipo_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (!IsLoaded) return;
        CargarDiametros();
    }

    private void EnTecla(MoveKey tecla)
    {
        // Once finished, further keys are ignored.
        if (Terminado) return;

        TeclaPendiente = tecla;
        GanchoTeclado.SoltarSeleccion();
    }

    /// <summary>
    /// Returns the typed height in metres, trying the current culture first and then the invariant
    /// one. If the box is blank or unreadable, it returns the selected level's height, or null when
    /// no level is chosen.
    /// </summary>
    private double? CotaPedida()
    {
        if (!string.IsNullOrWhiteSpace(TxtCota.Text)
            && double.TryParse(TxtCota.Text, NumberStyles.Float,
                CultureInfo.CurrentCulture, out double metros))
            return metros;

        // Se prueba también el punto decimal.
        if (!string.IsNullOrWhiteSpace(TxtCota.Text)
            && double.TryParse(TxtCota.Text, NumberStyles.Float,
                CultureInfo.InvariantCulture, out metros))
            return metros;

        return (CmbNivel.SelectedItem as LevelChoice)?.CotaM;
    }

    /// <summary>Qué se pide con el control en el rumbo actual.</summary>
    public string Aviso()
        => Trazo.EsVertical ? Lang.Get("Tub_PideAltura")
        : Trazo.Libre ? Lang.Get("Tub_PidePuntoLibre")
        : string.Format(Lang.Get("Tub_PidePunto"), TextoRumbo());

    /// <summary>
    /// Redraws everything from Trazo. Undo and Finish are enabled only once at least one segment
    /// exists.
    /// </summary>
    private void Refrescar()
    {
        Lienzo.Pintar(Trazo, _vista);
        TxtRumbo.Text = TextoRumbo();
        TxtTramos.Text = Trazo.Tramos.Count.ToString(CultureInfo.CurrentCulture);
        TxtCodos.Text = Trazo.Codos.ToString(CultureInfo.CurrentCulture);
        TxtLargo.Text = Metros(Trazo.LargoTotalM);
        CajaTuberia.Visibility = Familia == PipeFamily.Tuberia
            ? Visibility.Visible
            : Visibility.Collapsed;

        // En vertical el control escribe cotas, no direcciones: se ven las
        // de subir y bajar y el campo de la cota a la que se quiere llegar.
        CajaAltura.Visibility = Trazo.EsVertical ? Visibility.Visible : Visibility.Collapsed;
        TxtAlturaTitulo.Text = Lang.Get(SubiendoOBajando() ? "Tub_Subir" : "Tub_Bajar");
        BtnDeshacer.IsEnabled = Trazo.Tramos.Count > 0;
        BtnTerminar.IsEnabled = Trazo.Tramos.Count > 0;
    }

    /// <summary>
    /// A null heading fails the pattern, so the title reads as going down. A zero Z counts as going
    /// up.
    /// </summary>
    private bool SubiendoOBajando()
        => Trazo.Rumbo is { Z: >= 0 };

    /// <summary>
    /// A non-vertical heading is labelled by the larger of its components along the view's right
    /// and forward axes, and a tie goes to right or left. For example, u=(0.6,0.8,0) with
    /// right=(1,0,0) and forward=(0,1,0) gives 0.6 against 0.8, so the label is forward.
    /// </summary>
    private string TextoRumbo()
    {
        if (Trazo.Libre) return Lang.Get("Tub_RumboLibre");

        Point3 u = Trazo.Rumbo!.Value;
        if (Trazo.EsVertical)
            return Lang.Get(u.Z > 0 ? "Tub_RumboArriba" : "Tub_RumboAbajo");

        double hacia_derecha = u.Dot(_vista.Derecha);
        double hacia_mira = u.Dot(_vista.Adelante);
        if (Math.Abs(hacia_derecha) >= Math.Abs(hacia_mira))
            return Lang.Get(hacia_derecha > 0 ? "Tub_RumboDerecha" : "Tub_RumboIzquierda");

        return Lang.Get(hacia_mira > 0 ? "Tub_RumboAdelante" : "Tub_RumboAtras");
    }

    /// <summary>
    /// Same request as EnTecla, but it is not blocked after finishing.
    /// </summary>
    private void Pulsar(MoveKey tecla)
    {
        TeclaPendiente = tecla;
        GanchoTeclado.SoltarSeleccion();
    }

    private void BtnIzquierda_Click(object sender, RoutedEventArgs e) => Pulsar(MoveKey.Izquierda);
    private void BtnDerecha_Click(object sender, RoutedEventArgs e) => Pulsar(MoveKey.Derecha);
    /// <summary>
    /// In the layout, the ▲ button sends Adelante and the ▼ button sends Atras.
    /// </summary>
    private void BtnAdelante_Click(object sender, RoutedEventArgs e) => Pulsar(MoveKey.Adelante);
    private void BtnAtras_Click(object sender, RoutedEventArgs e) => Pulsar(MoveKey.Atras);

    private void CmbNivel_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // Choosing a level copies its height into TxtCota, which CotaPedida reads first.
        if (CmbNivel.SelectedItem is LevelChoice nivel)
            TxtCota.Text = Metros(nivel.CotaM);
    }

    private void BtnAplicarAltura_Click(object sender, RoutedEventArgs e)
    {
        AlturaPendiente = true;
        GanchoTeclado.SoltarSeleccion();
    }

    private void BtnDeshacer_Click(object sender, RoutedEventArgs e)
    {
        DeshacerPendiente = true;
        GanchoTeclado.SoltarSeleccion();
    }

    private void BtnTerminar_Click(object sender, RoutedEventArgs e)
    {
        Terminado = true;
        GanchoTeclado.SoltarSeleccion();
    }

    /// <summary>
    /// Sets both flags, so HayPendiente becomes true and the drawing code can tell a cancel from a
    /// normal finish. The window itself is not closed here.
    /// </summary>
    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Cancelado = true;
        Terminado = true;
        GanchoTeclado.SoltarSeleccion();
    }

    protected override void OnClosed(EventArgs e)
    {
        _gancho.Dispose();
        base.OnClosed(e);
    }

    /// <summary>
    /// Always two decimals in the current culture, for example 3.456 becomes "3.46" or "3,46".
    /// </summary>
    private static string Metros(double v) => v.ToString("0.00", CultureInfo.CurrentCulture);

    /// <summary>
    /// Lee un decimal escrito como 0,5 o como 0.5; si no se puede leer,
    /// devuelve el valor por defecto.
    /// </summary>
    private static double LeerDecimal(string texto, double porDefecto)
    {
        // NumberStyles.Float in both attempts, current culture before invariant.
        if (double.TryParse(texto, NumberStyles.Float, CultureInfo.CurrentCulture, out double v)) return v;
        if (double.TryParse(texto, NumberStyles.Float, CultureInfo.InvariantCulture, out v)) return v;
        return porDefecto;
    }
}

/*
 * Previews joining a moving pipe or duct run onto a reference run, then applies the join; all
 * model work runs in Revit's API context. Buttons hand an operation to Pedir, and the
 * ExternalEvent then calls Atender, which dispatches to selection, apply or, for anything else,
 * analysis. Analizar builds a Transition from both element ids and the typed tolerances. Refrescar
 * paints that result into the canvas, labels and neighbour list, or falls back to Limpiar when
 * there is none. The window shrinks to a compact strip with nothing to show and regrows to the
 * last working size when there is.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using DrainVent;
using SelreTix.Localization;
using SelreTix.UI.Controls;
using SelreTix.Helpers;

namespace SelreTix.UI.Views
{
    public partial class UnionWindow
    {
        // Las operaciones del apartado que tocan Revit las hace la hebra del ExternalEvent:
        // el usuario propone, Revit ejecuta.
        private readonly ExternalEvent _evento;
        /// <summary>
        /// The operation Atender will run next; it starts at selection.
        /// </summary>
        private OpUnion _op = OpUnion.Seleccionar;

        /// <summary>
        /// Both runs must be set before Analizar produces a preview; if either is null the window
        /// is cleared.
        /// </summary>
        private ElementId _referencia;
        private ElementId _movil;
        /// <summary>
        /// Null means nothing to show, and Refrescar then falls back to Limpiar.
        /// </summary>
        private Transition _preview;

        // Tamaño de la lista abierta: el usuario lo cambia arrastrando y vuelve a abrirla igual.
        private double _anchoTrabajo = AnchoTrabajo;
        /// <summary>
        /// Remembered working size; it starts at 700×430 and only Compactar overwrites it.
        /// </summary>
        private double _altoTrabajo = AltoTrabajo;

        private const double AnchoCompacto = 246;
        private const double AltoCompacto = 180;
        private const double AnchoTrabajo = 700;
        private const double AltoTrabajo = 430;

        public UnionWindow()
        {
            InitializeComponent();
            WindowConfigService.Attach(this);
            // The handler wraps Atender so it runs when Revit raises the event; Limpiar then opens
            // the window compact.
            _evento = ExternalEvent.Create(new EventoRevit("Evvilin.Union", Atender));
            Limpiar();
        }

        // ---- trabajo (hebra de la API) -------------------------------------------------------

        private void Atender(Autodesk.Revit.UI.UIApplication app)
        {
            using (BusyOverlay.Show(Lang.Get("Busy_Working")))
            {
                // Recalcular has no case of its own, so it reaches Analizar through the default
                // branch.
                switch (_op)
                {
                    case OpUnion.Seleccionar: Seleccionar(app);   break;
                    case OpUnion.Aplicar:     Aplicar(app);       break;
                    default:                  Analizar(app);      break;
                }
            }
        }

        /// <summary>Pide a Revit la operación: la ventana propone, la hebra de la API la ejecuta.</summary>
        public void Pedir(OpUnion op)
        {
            _op = op;
            _evento.Raise();
        }

        /// <summary>Pide los dos tramos (primero la referencia, luego el que se mueve) y los analiza.</summary>
        private void Seleccionar(Autodesk.Revit.UI.UIApplication app)
        {
            var uiDoc = app.ActiveUIDocument;
            if (uiDoc == null) return;
            _referencia = uiDoc.Selection.PickObject(Autodesk.Revit.UI.Selection.ObjectType.Element, Lang.Get("Emp_PideReferencia")).ElementId;
            _movil = uiDoc.Selection.PickObject(Autodesk.Revit.UI.Selection.ObjectType.Element, Lang.Get("Emp_PideMovil")).ElementId;
            Analizar(app);
        }

        /// <summary>Aplica la propuesta en una transacción y vuelve a analizar lo que queda.</summary>
        private void Aplicar(Autodesk.Revit.UI.UIApplication app)
        {
            var doc = app.ActiveUIDocument?.Document;
            if (doc == null || _preview == null) return;
            Outcome resultado;
            using (var t = new Transaction(doc, Lang.Get("Emp_Title")))
            {
                t.Start();
                resultado = RevitBridge.Apply(doc, _preview);
                if (resultado.Hecho) t.Commit(); else t.RollBack();
            }
            if (!resultado.Hecho) Log.Warn("Union: " + resultado.Error);
            if (resultado.Fusionado) _movil = null;
            Analizar(app);
        }

        private void TitleBar_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e) => BarraTitulo.Arrastrar(this, e);

        private void Analizar(Autodesk.Revit.UI.UIApplication app)
        {
            var doc = app.ActiveUIDocument?.Document;
            // Without an active document, or with either run missing, the preview is dropped
            // rather than left stale.
            if (doc == null || _referencia == null || _movil == null) { Limpiar(); return; }

            using (BusyOverlay.Show(Lang.Get("Busy_Working")))
            {
                _preview = RevitBridge.Resolve(doc, _referencia, _movil, Criterio());
                Refrescar();
            }
        }

        // Lo que el usuario haya puesto en los rótulos (mm y grados); si no se lee, el valor por defecto.
        private double GapMaxM => LeerDecimal(TxtGapMax.Text, 50) / 1000.0;
        /// <summary>
        /// The boxes are read in millimetres and converted to metres, e.g. "20" → 0.020, while the
        /// angle stays in degrees; unreadable text gives the defaults of 50 mm, 20 mm and 2°.
        /// </summary>
        private double DesvioMaxM => LeerDecimal(TxtDesvioMax.Text, 20) / 1000.0;
        private double AnguloMax => LeerDecimal(TxtAnguloMax.Text, 2);

        /// <summary>
        /// Built fresh on every analysis, so edited boxes take effect on the next recalculation.
        /// </summary>
        private Tolerances Criterio() => new()
        {
            GapFusionableM = GapMaxM,
            DesvioVecinoMaxM = DesvioMaxM,
            AnguloToleranciaGrados = AnguloMax
        };

        private void Limpiar()
        {
            _preview = null;
            Lienzo.Pintar(null);
            TxtReferencia.Text = TxtMovil.Text = TxtCalibreRef.Text = TxtCalibreMovil.Text = "—";
            TxtAccion.Text = TxtTraslado.Text = TxtGap.Text = TxtAngulo.Text = "—";
            LstVecinas.ItemsSource = null;
            CajaVecinas.Visibility = Visibility.Collapsed;
            BtnAplicar.IsEnabled = false;
            BtnRecalcular.IsEnabled = false;
            // A reset always ends in compact mode.
            Compactar(true);
        }

        // Camino de origen: la lista no tiene nada que enseñar y cae a un rótulo de botón.
        private void Compactar(bool compacta)
        {
            var visibilidad = compacta ? Visibility.Collapsed : Visibility.Visible;
            CajaTramos.Visibility = CajaResultado.Visibility = PanelLienzo.Visibility = visibilidad;

            // The 286 threshold stops the compact size itself from being remembered: at 246 wide
            // nothing is saved, while a window the user resized to 900×500 is saved and restored
            // on the next expand. Before the window is shown, ActualWidth is 0, so the 700×430
            // defaults stay.
            if (compacta)
            {
                // Lee el tamaño real antes de encogerla.
                if (ActualWidth > 286) { _anchoTrabajo = ActualWidth; _altoTrabajo = ActualHeight; }

                // A zero-width column removes the canvas space entirely.
                ColLienzo.Width = new GridLength(0);
                MinWidth = AnchoCompacto;
                MinHeight = AltoCompacto;
                Width = AnchoCompacto;
                Height = AltoCompacto;
            }
            else
            {
                // Ya abierta: conserva el tamaño que el usuario haya dado antes de reaplicarlo.
                if (ColLienzo.Width.Value > 0 && ActualWidth > 286) { _anchoTrabajo = ActualWidth; _altoTrabajo = ActualHeight; }
                ColLienzo.Width = new GridLength(1, GridUnitType.Star);
                // Working mode raises the minimum size to 620×380 and restores the remembered
                // size.
                MinWidth = 620;
                MinHeight = 380;
                Width = _anchoTrabajo;
                Height = _altoTrabajo;
            }
        }

        private void Refrescar()
        {
            var p = _preview;
            if (p == null) { Limpiar(); return; }

            Compactar(false);

            Lienzo.Pintar(p);
            TxtReferencia.Text = p.Referencia?.Nombre ?? "—";
            TxtMovil.Text = p.Movil?.Nombre ?? "—";
            TxtCalibreRef.Text = Calibre(p.Referencia);
            TxtCalibreMovil.Text = Calibre(p.Movil);
            TxtAccion.Text = Lang.Get(ClaveAccion(p));
            TxtTraslado.Text = Milimetros(p.TrasladoM);

            // El gap salva su signo aquí: negativo = solape. Se muestra con su módulo igual que en
            // los ajustes, para no mostrar dos convenciones distintas.
            TxtGap.Text = p.Clase == JoinClass.YaUnidos ? "—" : (p.HayTraslape ? "-" : "") + Milimetros(Math.Abs(p.GapM));
            TxtAngulo.Text = p.AnguloGrados.ToString("0.00", CultureInfo.CurrentCulture) + "°";

            // Neighbour state: not affected → intact, affected and salvable → salvable, otherwise
            // conflict.
            var vecinas = p.Vecinas.Select(v => new FilaVecina
            {
                Nombre = v.Nombre,
                Lado = Lang.Get(v.Lado == JoinSide.Referencia ? "Emp_LadoReferencia" : "Emp_LadoMovil"),
                Desvio = Milimetros(v.DesvioM),
                Estado = Lang.Get(!v.Afectada ? "Emp_VecinaIntacta"
                               : v.Salvable ? "Emp_VecinaSalvable"
                               : "Emp_VecinaConflicto")
            }).ToList();

            LstVecinas.ItemsSource = vecinas;
            TxtVecinasTitulo.Text = vecinas.Count == 0
                ? Lang.Get("Emp_SinVecinas")
                : string.Format(Lang.Get("Emp_VecinasCuenta"), vecinas.Count);
            // The neighbours box is hidden when the list is empty; the title still receives the
            // empty-state text.
            CajaVecinas.Visibility = vecinas.Count == 0 ? Visibility.Collapsed : Visibility.Visible;

            BtnRecalcular.IsEnabled = true;
            // Apply needs an applicable result that is not already joined, while recalculating is
            // allowed for any preview.
            BtnAplicar.IsEnabled = p.Aplicable && p.Clase != JoinClass.YaUnidos;
        }

        /// <summary>
        /// Known classes map directly; any other class is explained by its failure reason, and
        /// unknown reasons fall to the geometry message.
        /// </summary>
        private static string ClaveAccion(Transition p) => p.Clase switch
        {
            JoinClass.Fusionar => "Emp_AccionFusionar",
            JoinClass.Reduccion => "Emp_AccionReduccion",
            JoinClass.YaUnidos => "Emp_AccionYaUnidos",
            _ => p.Motivo switch
            {
                FailReason.NoParalelo => "Emp_FalloNoParalelo",
                FailReason.VecinoLejos => "Emp_FalloVecino",
                FailReason.CalibreNoComparable => "Emp_FalloCalibre",
                _ => "Emp_FalloGeometria"
            }
        };

        private static string Calibre(Segment2 c)
        {
            // Round sections use the diameter and others width × height; both append the length in
            // metres.
            if (c == null) return "—";
            // Ø 120 mm · 6,00 m / 150 mm × 300 mm · 6,00 m: el calibre en su forma de obra, con el
            // largo detrás.
            return c.EsRedondo
                ? "Ø " + Milimetros(c.DiametroM) + " · " + c.LargoM.ToString("0.00", CultureInfo.CurrentCulture) + " m"
                : Milimetros(c.AnchoM) + " × " + Milimetros(c.AltoM) + " · " + c.LargoM.ToString("0.00", CultureInfo.CurrentCulture) + " m";
        }

        // ---- eventos de interfaz (hebra de la ventana) ---------------------------------------

        private void BtnSeleccion_Click(object sender, RoutedEventArgs e) => Pedir(OpUnion.Seleccionar);
        private void BtnRecalcular_Click(object sender, RoutedEventArgs e) => Pedir(OpUnion.Recalcular);
        private void BtnAplicar_Click(object sender, RoutedEventArgs e) => Pedir(OpUnion.Aplicar);
        private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();

        private static string Milimetros(double metros) =>
            (metros * 1000).ToString("0", CultureInfo.CurrentCulture) + " mm";

        // CurrentCulture primero, luego InvariantCulture; si ninguna lee, el valor por defecto.
        private static double LeerDecimal(string texto, double porDefecto)
        {
            if (double.TryParse(texto, NumberStyles.Float, CultureInfo.CurrentCulture, out var d)) return d;
            if (double.TryParse(texto, NumberStyles.Float, CultureInfo.InvariantCulture, out d)) return d;
            return porDefecto;
        }
    }
}

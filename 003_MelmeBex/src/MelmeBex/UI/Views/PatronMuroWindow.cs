/*
 * Runs a dialog that lays a pattern of shapes onto one wall face. The constructor converts the
 * face's openings once, restores the session config or starts a new one, fills the combos and
 * writes the config into the controls. Every later control change goes through Cambio: it resets
 * the preset combo to custom and calls Recalcular. Recalcular reads the form into the shared _cfg,
 * asks WallPatternBuilder2 for a preview and repaints the canvas through Dibujar. The _cargando
 * flag must be true whenever code writes to the controls, or each write would re-read a
 * half-filled form. Generar hands the fresh preview and _cfg to WallPatternBuilder, Retirar
 * removes the pattern, and both then refresh the Retirar button.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using MelmeBex.Localization;
using MelmeBex.Models.PatronMuro;
using ContractDocuments;
using Microsoft.Win32;
using ViewTemplateDefaults;
using Color = System.Windows.Media.Color;
using ComboBox = System.Windows.Controls.ComboBox;
using Path = System.Windows.Shapes.Path;
using Point = System.Windows.Point;
using Rectangle = System.Windows.Shapes.Rectangle;
using Visibility = System.Windows.Visibility;

namespace MelmeBex.UI.Views
{
    /// <summary>
    /// Panel «Patrón del muro»: aplica una textura de figuras (huecos o relieves) a una cara de un muro,
    /// con previsualización en un lienzo.
    /// </summary>
    public partial class PatronMuroWindow : Window
    {
        private readonly UIApplication _uiApp;
        private readonly Wall _muro;
        private readonly WallFace _cara;
        /// <summary>
        /// Openings of the face in metres, built once in the constructor and passed unchanged to
        /// every preview. An empty list disables the respect-openings check box.
        /// </summary>
        private readonly List<VanoPatron> _vanos;
        /// <summary>
        /// Kept parallel to CmbMaterial.Items. Index 0 holds null for the 'none' entry and index n
        /// holds the id of combo item n, so a combo index reads the id directly.
        /// </summary>
        private readonly List<ElementId> _materiales = new List<ElementId>();
        /// <summary>
        /// Starts true so that selection and value events raised while the constructor fills and
        /// sets the controls do nothing. It is cleared only once the form is complete.
        /// </summary>
        private bool _cargando = true;

        /// <summary>
        /// The live configuration. LeerFormulario overwrites its fields from the controls, while
        /// Diseno_Changed replaces the whole object with a preset.
        /// </summary>
        private PatronMuroConfig _cfg;
        /// <summary>
        /// Result of the last Recalcular. Dibujar reuses it on resize and Generar passes it on.
        /// </summary>
        private PatronMuroPreview _preview;

        // Última configuración con la que se generó (sesión, no persiste en disco).
        private static PatronMuroConfig _ultima;
        /// <summary>
        /// Name of the last material used for solids. It is static, so it lasts between windows in
        /// the same session, and LlenarMateriales preselects the material whose name matches it,
        /// ignoring case.
        /// </summary>
        private static string _ultimoMaterial;

        /// <summary>
        /// Position in this table is the CmbTipo item index, and Volcar and LeerFormulario
        /// translate between enum and combo through it. An entry added here appears in the combo at
        /// the same place.
        /// </summary>
        private static readonly (TipoPatron Tipo, string Clave)[] Tipos = new (TipoPatron, string)[]
        {
            (TipoPatron.Hexagono, "PM_T_Hex"), (TipoPatron.Circulo, "PM_T_Circle"), (TipoPatron.Rectangulo, "PM_T_Rect"),
            (TipoPatron.RectanguloRedondeado, "PM_T_RoundRect"), (TipoPatron.Triangulo, "PM_T_Tri"), (TipoPatron.Rombo, "PM_T_Rhomb"),
            (TipoPatron.RomboRedondeado, "PM_T_RoundRhomb"), (TipoPatron.Octogono, "PM_T_Octagon"), (TipoPatron.Paralelogramo, "PM_T_Para"),
            (TipoPatron.Trapecio, "PM_T_Trapezoid"), (TipoPatron.Cruz, "PM_T_Cross"), (TipoPatron.Estrella, "PM_T_Star"),
            (TipoPatron.EstrellaOcho, "PM_T_Star8"), (TipoPatron.Flor, "PM_T_Flower"), (TipoPatron.Cuadrifolio, "PM_T_Quatrefoil"),
            (TipoPatron.Capsula, "PM_T_Capsule"), (TipoPatron.Lente, "PM_T_Lens"), (TipoPatron.Gota, "PM_T_Drop"),
            (TipoPatron.Escama, "PM_T_Scale"), (TipoPatron.Arco, "PM_T_Arch"), (TipoPatron.Chevron, "PM_T_Chevron"),
            (TipoPatron.MediaLuna, "PM_T_Crescent"), (TipoPatron.Ola, "PM_T_Wave"), (TipoPatron.Voronoi, "PM_T_Voronoi")
        };

        /// <summary>
        /// Same index-to-enum role as Tipos, for CmbDistribucion.
        /// </summary>
        private static readonly (DistribucionPatron Dist, string Clave)[] Distribuciones = new (DistribucionPatron, string)[]
        {
            (DistribucionPatron.Auto, "PM_L_Auto"), (DistribucionPatron.Rejilla, "PM_L_Grid"), (DistribucionPatron.Tresbolillo, "PM_L_Staggered"),
            (DistribucionPatron.Diagonal, "PM_L_Diagonal"), (DistribucionPatron.Radial, "PM_L_Radial"), (DistribucionPatron.Aleatoria, "PM_L_Random"),
            (DistribucionPatron.Ondas, "PM_L_Waves")
        };

        /// <summary>
        /// Same index-to-enum role as Tipos, for CmbOrigen.
        /// </summary>
        private static readonly (OrigenDesvanecido Origen, string Clave)[] Origenes = new (OrigenDesvanecido, string)[]
        {
            (OrigenDesvanecido.SupIzquierda, "PM_O_TopLeft"), (OrigenDesvanecido.SupDerecha, "PM_O_TopRight"), (OrigenDesvanecido.CentroSuperior, "PM_O_CenterTop"),
            (OrigenDesvanecido.CentroDerecha, "PM_O_CenterRight"), (OrigenDesvanecido.Centro, "PM_O_Center"), (OrigenDesvanecido.Inferior, "PM_O_Bottom"),
            (OrigenDesvanecido.Linea, "PM_O_Line"), (OrigenDesvanecido.Curva, "PM_O_Curve"), (OrigenDesvanecido.Bandas, "PM_O_Bands"),
            (OrigenDesvanecido.Ruido, "PM_O_Noise"), (OrigenDesvanecido.Imagen, "PM_O_Image")
        };

        // Colores del lienzo
        private static readonly Color FondoAlto = Color.FromRgb(221, 224, 229);
        private static readonly Color FondoBajo = Color.FromRgb(186, 191, 199);
        private static readonly Color BordeCara = Color.FromRgb(142, 149, 158);
        private static readonly Color Sombra = Color.FromRgb(76, 82, 90);
        /// <summary>
        /// These colours, with FondoAlto and FondoBajo, are the end points that Mezclar blends for
        /// each depth step in Dibujar.
        /// </summary>
        private static readonly Color Fondo = Color.FromRgb(158, 164, 173);
        private static readonly Color Relieve = Color.FromRgb(239, 241, 244);

        public PatronMuroWindow(UIApplication uiApp, Wall muro, WallFace cara)
        {
            InitializeComponent();
            _uiApp = uiApp;
            _muro = muro;
            _cara = cara;

            // Openings are copied into VanoPatron once; the face's hole data is not read again by
            // this window.
            _vanos = cara.Huecos
                .Select(h => new VanoPatron(h.U0M, h.U1M, h.Z0M, h.Z1M))
                .ToList();

            // A clone, so edits in this window never alter the stored session config until the
            // window closes or generates.
            _cfg = _ultima != null ? _ultima.Clonar() : new PatronMuroConfig();

            // Combos must be filled before Volcar, because Volcar selects items by index.
            LlenarCombos();
            LlenarMateriales();

            LblMuro.Text = $"{muro.Name}  ·  {cara.AnchoM:0.00} × {cara.AltoM:0.00} m";

            Volcar(_cfg);
            // Closing by any route stores a clone of the current config as the starting point for
            // the next window.
            Closed += (s, e) => _ultima = _cfg.Clonar();

            // Events may recompute only from here on. The explicit Recalcular draws the first
            // preview, since every event raised during set-up was ignored.
            _cargando = false;
            ActualizarRetirar();
            Recalcular();
        }

        // ---------------------- Puesta a punto del formulario ----------------------

        private void LlenarCombos()
        {
            // «Personalizado» queda en posición 0
            CmbDiseno.Items.Add(Lang.Get("PM_D_Custom"));
            // Preset items follow the custom entry, so preset i sits at combo index i + 1, which
            // Diseno_Changed relies on.
            foreach (DisenoPatron d in PatronMuroDisenos.Todos)
                CmbDiseno.Items.Add(Lang.Get(d.Clave));
            CmbDiseno.SelectedIndex = 0;

            foreach (var t in Tipos) CmbTipo.Items.Add(Lang.Get(t.Clave));
            foreach (var d in Distribuciones) CmbDistribucion.Items.Add(Lang.Get(d.Clave));
            foreach (var o in Origenes) CmbOrigen.Items.Add(Lang.Get(o.Clave));

            // CmbModo and CmbCara indices are cast straight to ModoPatron and CaraPatron, so these
            // keys must stay in the enums' numeric order.
            AgregarItems(CmbModo, new[] { "PM_M_Voids", "PM_M_Solids" });
            AgregarItems(CmbCara, new[] { "PM_F_Ext", "PM_F_Int", "PM_F_Through" });
        }

        private static void AgregarItems(ComboBox combo, string[] claves)
        {
            foreach (string c in claves) combo.Items.Add(Lang.Get(c));
        }

        private void LlenarMateriales()
        {
            using (BusyIndicator.Begin2(Lang.Get("Busy_Working"), ""))
            {
                _materiales.Clear();
                // The null placeholder paired with the 'none' item keeps _materiales and the combo
                // aligned from index 0.
                _materiales.Add(null);
                CmbMaterial.Items.Add(Lang.Get("PM_MatNone"));

                // Index to select. It stays 0 ('none') when no name matches or the collection
                // throws.
                int aplicar = 0;
                try
                {
                    var mats = new FilteredElementCollector(_muro.Document).OfClass(typeof(Material)).Cast<Material>()
                                                                            .OrderBy(m => m.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
                    foreach (Material m in mats)
                    {
                        // _materiales.Count before the Add is the index this material is about to
                        // get. With 'none' and two materials already listed, a match gets index 3.
                        if (string.Equals(m.Name, _ultimoMaterial, StringComparison.OrdinalIgnoreCase)) aplicar = _materiales.Count;
                        _materiales.Add(m.Id);
                        CmbMaterial.Items.Add(m.Name);
                    }
                }
                catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("MelmeBex", "PatronMuroWindow.LlenarMateriales", ex.Message, ex); }

                CmbMaterial.SelectedIndex = aplicar;
                // Recalcular enables it again whenever the mode is Solidos.
                CmbMaterial.IsEnabled = false; // solo cobra sentido en sólidos de relieve
            }
        }

        /// <summary>
        /// Writes a config into the controls with events muted. The previous _cargando value is
        /// restored rather than cleared, so a call during construction keeps events muted until the
        /// constructor ends.
        /// </summary>
        private void Volcar(PatronMuroConfig cfg)
        {
            bool antes = _cargando;
            _cargando = true;
            try
            {
                // A value absent from the table makes FindIndex return -1, which Math.Max turns
                // into the first entry.
                CmbTipo.SelectedIndex = Math.Max(0, Array.FindIndex(Tipos, t => t.Tipo == cfg.Tipo));
                CmbDistribucion.SelectedIndex = Math.Max(0, Array.FindIndex(Distribuciones, d => d.Dist == cfg.Distribucion));
                CmbOrigen.SelectedIndex = Math.Max(0, Array.FindIndex(Origenes, o => o.Origen == cfg.Origen));
                CmbModo.SelectedIndex = (int)cfg.Modo;
                CmbCara.SelectedIndex = (int)cfg.Cara;

                SldEscala.Value = cfg.EscalaBase;
                SldCeldas.Value = cfg.CeldasVoronoi;
                SldProporcion.Value = cfg.Proporcion;
                // The fill slider runs 5 to 95, so a stored fill of 1.0 shows as 95 and reads back
                // as 0.95.
                SldRelleno.Value = Math.Min(0.95, cfg.Relleno) * 100;
                SldRotacion.Value = cfg.RotacionGrados;
                // Written in the current culture so that Numero parses it back with the same
                // separators first.
                TxtEspesor.Text = cfg.EspesorMaxCm.ToString("0.#", CultureInfo.CurrentCulture);
                TxtMargen.Text = cfg.MargenCm.ToString("0.#", CultureInfo.CurrentCulture);
                ChkVanos.IsChecked = cfg.RespetarVanos;

                ChkDesvanecer.IsChecked = cfg.Desvanecer;
                SldIntensidad.Value = cfg.Intensidad * 100;
                SldAngulo.Value = cfg.AnguloGrados;
                SldGiro.Value = cfg.GiroCampoGrados;
                ChkInvertir.IsChecked = cfg.Invertir;
                ChkAzarPos.IsChecked = cfg.AleatorizarPosiciones;
                SldAzarPos.Value = cfg.IntensidadPosiciones * 100;
                ChkAzarEsp.IsChecked = cfg.AleatorizarEspesor;
                SldAzarEsp.Value = cfg.IntensidadEspesor * 100;
                TxtSemilla.Text = cfg.Semilla.ToString(CultureInfo.CurrentCulture);
            }
            finally { _cargando = antes; }
        }

        /// <summary>
        /// Copies every control into _cfg. Imagen has no control and is left untouched, so a loaded
        /// image survives every recompute.
        /// </summary>
        private void LeerFormulario()
        {
            // A combo with no selection reports -1, which Math.Max maps to the first item.
            _cfg.Tipo = Tipos[Math.Max(0, CmbTipo.SelectedIndex)].Tipo;
            _cfg.Distribucion = Distribuciones[Math.Max(0, CmbDistribucion.SelectedIndex)].Dist;
            _cfg.Origen = Origenes[Math.Max(0, CmbOrigen.SelectedIndex)].Origen;
            _cfg.Modo = (ModoPatron)Math.Max(0, CmbModo.SelectedIndex);
            _cfg.Cara = (CaraPatron)Math.Max(0, CmbCara.SelectedIndex);

            _cfg.EscalaBase = SldEscala.Value;
            // The cell count is rounded to a whole number, e.g. 37.6 gives 38.
            _cfg.CeldasVoronoi = (int)Math.Round(SldCeldas.Value);
            _cfg.Proporcion = SldProporcion.Value;
            _cfg.Relleno = SldRelleno.Value / 100.0;
            _cfg.RotacionGrados = SldRotacion.Value;
            // Unparsable text falls back to 20 cm, and valid values are clamped to 0.5–500, e.g.
            // '0.2' becomes 0.5 and '800' becomes 500.
            _cfg.EspesorMaxCm = Numero(TxtEspesor.Text, 20, 0.5, 500);
            _cfg.MargenCm = Numero(TxtMargen.Text, 15, 0, 500);
            _cfg.RespetarVanos = ChkVanos.IsChecked == true;

            _cfg.Desvanecer = ChkDesvanecer.IsChecked == true;
            _cfg.Intensidad = SldIntensidad.Value / 100.0;
            _cfg.AnguloGrados = SldAngulo.Value;
            _cfg.GiroCampoGrados = SldGiro.Value;
            _cfg.Invertir = ChkInvertir.IsChecked == true;
            _cfg.AleatorizarPosiciones = ChkAzarPos.IsChecked == true;
            _cfg.IntensidadPosiciones = SldAzarPos.Value / 100.0;
            _cfg.AleatorizarEspesor = ChkAzarEsp.IsChecked == true;
            _cfg.IntensidadEspesor = SldAzarEsp.Value / 100.0;
            // Seed text is clamped to 0..int.MaxValue and then truncated by the cast, so '12.7'
            // gives 12 and 'abc' gives 2772.
            _cfg.Semilla = (int)Numero(TxtSemilla.Text, 2772, 0, int.MaxValue);
        }

        /// <summary>
        /// Tries the current culture first and then the invariant culture. Text that neither
        /// accepts, and NaN or infinity, returns the default; any other value is clamped into [min,
        /// max].
        /// </summary>
        private static double Numero(string texto, double porDefecto, double min, double max)
        {
            double v;
            if (!double.TryParse(texto, NumberStyles.Float, CultureInfo.CurrentCulture, out v)
                && !double.TryParse(texto, NumberStyles.Float, CultureInfo.InvariantCulture, out v)) return porDefecto;
            if (double.IsNaN(v) || double.IsInfinity(v)) return porDefecto;
            return v < min ? min : (v > max ? max : v);
        }

        // ---------------------- Previsión ----------------------

        private void Recalcular()
        {
            // Ignored while controls are being filled, so the form is never read half set.
            if (_cargando) return;
            LeerFormulario();

            // Los Voronoi no usan escala, distribución, proporción ni rotación
            bool esVoronoi = _cfg.Tipo == TipoPatron.Voronoi;
            // Voronoi hides the rows it does not use and shows only the cell-count row; every
            // other shape does the reverse.
            Visibility paramParam = esVoronoi ? Visibility.Collapsed : Visibility.Visible;
            FilaEscala.Visibility = paramParam;
            FilaDistribucion.Visibility = paramParam;
            FilaProporcion.Visibility = paramParam;
            FilaRotacion.Visibility = paramParam;
            FilaCeldas.Visibility = esVoronoi ? Visibility.Visible : Visibility.Collapsed;

            PnlDesvanecido.IsEnabled = _cfg.Desvanecer;
            BtnImagen.Visibility = _cfg.Origen == OrigenDesvanecido.Imagen ? Visibility.Visible : Visibility.Collapsed;
            // Material applies only to solids, so the combo is disabled for voids.
            CmbMaterial.IsEnabled = _cfg.Modo == ModoPatron.Solidos;
            ChkVanos.IsEnabled = _vanos.Count > 0;

            // Labels mirror the values just read. Fill, rotation and the fading sliders show the
            // raw slider number as a percent or in degrees.
            LblEscala.Text = _cfg.EscalaBase.ToString("0.0", CultureInfo.CurrentCulture);
            LblCeldas.Text = _cfg.CeldasVoronoi.ToString(CultureInfo.CurrentCulture);
            LblProporcion.Text = _cfg.Proporcion.ToString("0.00", CultureInfo.CurrentCulture);
            LblRelleno.Text = SldRelleno.Value.ToString("0", CultureInfo.CurrentCulture);
            LblRotacion.Text = SldRotacion.Value.ToString("0", CultureInfo.CurrentCulture);
            LblIntensidad.Text = SldIntensidad.Value.ToString("0", CultureInfo.CurrentCulture);
            LblAngulo.Text = SldAngulo.Value.ToString("0", CultureInfo.CurrentCulture);
            LblGiro.Text = SldGiro.Value.ToString("0", CultureInfo.CurrentCulture);

            // The preview is rebuilt in full on every change from the face size, openings and
            // outline. Dibujar and Generar both read the result.
            _preview = WallPatternBuilder2.CreatePreview(_cfg, _cara.AnchoM, _cara.AltoM, _vanos, _cara.Contorno);

            // PasoM is shown in centimetres, e.g. 0.25 m appears as 25.
            var lineas = new List<string>
            {
                string.Format(CultureInfo.CurrentCulture, Lang.Get("PM_Stat"), _preview.Celdas.Count, _preview.Descartadas,
                              (_preview.PasoM * 100).ToString("0", CultureInfo.CurrentCulture),
                              _cara.AnchoM.ToString("0.00", CultureInfo.CurrentCulture), _cara.AltoM.ToString("0.00", CultureInfo.CurrentCulture))
            };
            if (_preview.EnVanos > 0) lineas.Add(string.Format(CultureInfo.CurrentCulture, Lang.Get("PM_StatOpenings"), _preview.EnVanos));
            if (_preview.Truncado) lineas.Add(string.Format(CultureInfo.CurrentCulture, Lang.Get("PM_Truncated"), 4000));
            if (_cfg.Desvanecer && _cfg.Origen == OrigenDesvanecido.Imagen && _cfg.Imagen == null) lineas.Add(Lang.Get("PM_ImageMissing"));
            LblEstadistica.Text = string.Join(Environment.NewLine, lineas);
            Dibujar();
        }

        /// <summary>
        /// Repaints the whole canvas from _preview without recomputing it, which is why a resize
        /// only calls this. It fits the face inside a 12 px border, then draws the face, the margin
        /// outline, the openings and finally the cells grouped by depth.
        /// </summary>
        private void Dibujar()
        {
            Lienzo.Children.Clear();
            PatronMuroPreview p = _preview;
            // A null or zero-sized preview leaves the canvas cleared and empty.
            if (p == null || p.AnchoM <= 0 || p.AltoM <= 0) return;

            double lw = Lienzo.ActualWidth, lh = Lienzo.ActualHeight;
            // Before layout ActualWidth is 0, so an early call draws nothing and the SizeChanged
            // handler paints once the canvas has a size.
            if (lw < 20 || lh < 20) return;

            const double margen = 12;
            // Uniform pixels per metre, set by the tighter axis. A 6 × 3 m face on a 600 × 400
            // canvas gives min(576/6, 376/3) = 96, so the face is 576 × 288 px with ox 12 and oy
            // 56.
            double escala = Math.Min((lw - 2 * margen) / p.AnchoM, (lh - 2 * margen) / p.AltoM);
            if (escala <= 0) return;

            double anc = p.AnchoM * escala, alt = p.AltoM * escala;
            double ox = (lw - anc) / 2.0, oy = (lh - alt) / 2.0;

            // El lienzo se pinta en coordenadas de pantalla: el eje Z crece hacia arriba, así que se invierte
            if (p.Contorno != null)
            {
                var c = new Polygon
                {
                    Stroke = new SolidColorBrush(BordeCara), StrokeThickness = 1, StrokeLineJoin = PenLineJoin.Round,
                    Fill = new LinearGradientBrush(FondoAlto, FondoBajo, 90)
                };
                // V is flipped. With the numbers above, V = 0 lands at y 344 and V = 3 at y 56.
                foreach (PuntoUV q in p.Contorno.Puntos) c.Points.Add(new Point(ox + q.U * escala, oy + alt - q.V * escala));
                Lienzo.Children.Add(c);
            }
            else
            {
                // Without an outline the face is drawn as its full width-by-height rectangle.
                var fondo = new Rectangle
                {
                    Width = anc, Height = alt, RadiusX = 1, RadiusY = 1,
                    Stroke = new SolidColorBrush(BordeCara), StrokeThickness = 1,
                    Fill = new LinearGradientBrush(FondoAlto, FondoBajo, 90)
                };
                Canvas.SetLeft(fondo, ox); Canvas.SetTop(fondo, oy);
                Lienzo.Children.Add(fondo);
            }

            // Delineado del área útil (con margen)
            if (p.MargenM > 0.0001)
            {
                double mp = p.MargenM * escala;
                // The dashed inner rectangle is skipped when the margin leaves 2 px or less in
                // either direction.
                if (anc - 2 * mp > 2 && alt - 2 * mp > 2)
                {
                    var r = new Rectangle
                    {
                        Width = anc - 2 * mp, Height = alt - 2 * mp,
                        Stroke = new SolidColorBrush(Color.FromArgb(70, 90, 96, 104)), StrokeThickness = 0.8,
                        StrokeDashArray = new DoubleCollection { 3, 3 }, Fill = null
                    };
                    Canvas.SetLeft(r, ox + mp); Canvas.SetTop(r, oy + mp);
                    Lienzo.Children.Add(r);
                }
            }

            // Huecos del muro
            foreach (VanoPatron v in p.Vanos)
            {
                // Openings are clipped to the face, and any with no area left are skipped.
                double u0 = Math.Max(0, v.U0), u1 = Math.Min(p.AnchoM, v.U1), v0 = Math.Max(0, v.V0), v1 = Math.Min(p.AltoM, v.V1);
                if (u1 - u0 <= 1e-6 || v1 - v0 <= 1e-6) continue;
                var hr = new Rectangle
                {
                    Width = (u1 - u0) * escala, Height = (v1 - v0) * escala,
                    Fill = new SolidColorBrush(Color.FromArgb(150, 42, 47, 54)),
                    Stroke = new SolidColorBrush(Color.FromArgb(200, 42, 47, 54)), StrokeThickness = 0.8
                };
                // The top edge on screen is the opening's higher V, hence v1.
                Canvas.SetLeft(hr, ox + u0 * escala); Canvas.SetTop(hr, oy + alt - v1 * escala);
                Lienzo.Children.Add(hr);
            }

            // With no cells, the face and openings still show.
            if (p.Celdas.Count == 0) return;

            bool huecos = _cfg.Modo == ModoPatron.Vacios;
            // Depth reference in metres, at least 5 mm so the division below never divides by
            // zero.
            double espesorMaxM = Math.Max(0.005, _cfg.EspesorMaxCm / 100.0);

            // Las celdas se agrupan en seis escalones de profundidad para tintarlas por lotes.
            const int ESCALONES = 6;
            // Each step gets one geometry for cell shapes and one for offset shadows, so the
            // canvas receives at most twelve paths rather than two per cell.
            var fuera = new StreamGeometry[ESCALONES];
            var sombras = new StreamGeometry[ESCALONES];
            var fg = new StreamGeometryContext[ESCALONES];
            var ctxSombra = new StreamGeometryContext[ESCALONES];
            for (int i = 0; i < ESCALONES; i++)
            {
                fuera[i] = new StreamGeometry(); sombras[i] = new StreamGeometry();
                fg[i] = fuera[i].Open(); ctxSombra[i] = sombras[i].Open();
            }

            foreach (CeldaPatron c in p.Celdas)
            {
                // Depth relative to the maximum is mapped to a step. With 20 cm, a 12 cm cell
                // gives 0.6 and step round(0.6 × 5) = 3; deeper cells stay at step 5, and negative
                // depths fall to step 0.
                double rel = Math.Min(1.0, c.ProfundidadM / espesorMaxM);  // 0 leve … 1 máxima
                int esc = (int)Math.Round(rel * (ESCALONES - 1));
                if (esc < 0) esc = 0; if (esc > ESCALONES - 1) esc = ESCALONES - 1;

                // La sombra se desplaza hacia abajo a la derecha en los huecos; en los sólidos, hacia arriba a la izquierda
                double desp = Math.Min(6.0, c.ProfundidadM * escala * 0.55);

                var pts = new Point[c.Puntos.Count];
                for (int i = 0; i < c.Puntos.Count; i++)
                {
                    // Cell points go through the same V flip as the outline.
                    pts[i] = new Point(ox + c.Puntos[i].U * escala, oy + alt - c.Puntos[i].V * escala);
                }

                Figura(fg[esc], pts, 0, 0);
                // The shadow uses the same points moved by desp on both axes, e.g. 0.1 m deep at
                // 96 px/m gives min(6, 5.28) = 5.28 px. The offset is positive (down-right) for
                // voids and negative (up-left) for solids.
                Figura(ctxSombra[esc], pts, huecos ? desp : -desp, huecos ? desp : -desp);
            }

            // Contexts must be closed before their geometries can be used. Freezing makes the
            // geometries read-only.
            for (int i = 0; i < ESCALONES; i++) { fg[i].Close(); ctxSombra[i].Close(); fuera[i].Freeze(); sombras[i].Freeze(); }

            for (int i = 0; i < ESCALONES; i++)
            {
                // Empty steps add no paths.
                if (fuera[i].IsEmpty()) continue;
                double t = i / (double)(ESCALONES - 1);   // peso de «la más profunda»

                // Steps are painted from shallow to deep, so deeper cells lie on top where shapes
                // overlap.
                if (huecos)
                {
                    // Hueco: sombra bien oscurecida y cara de dentro aclarada. Cuanto más profunda, más acusado
                    Lienzo.Children.Add(new Path
                    {
                        Data = fuera[i],
                        Fill = new SolidColorBrush(Mezclar(Fondo, Sombra, 0.35 + 0.55 * t))
                    });
                    // The dark full shape was added first, and this lighter copy shifted
                    // down-right covers it, leaving a dark rim on the upper-left side. At t = 1
                    // the rim blend reaches 0.9.
                    Lienzo.Children.Add(new Path
                    {
                        Data = sombras[i],
                        Fill = new SolidColorBrush(Mezclar(FondoBajo, Sombra, 0.10 + 0.35 * t)),
                        Stroke = new SolidColorBrush(Color.FromArgb(90, 58, 63, 70)), StrokeThickness = 0.5
                    });
                }
                else
                {
                    // For solids the translucent shadow goes first, with alpha 40 at the
                    // shallowest step up to 95 at the deepest. The lighter face then covers all
                    // but the shadow's upper-left edge.
                    Lienzo.Children.Add(new Path
                    {
                        Data = sombras[i],
                        Fill = new SolidColorBrush(Color.FromArgb((byte)(40 + 55 * t), 42, 47, 54))
                    });
                    Lienzo.Children.Add(new Path
                    {
                        Data = fuera[i],
                        Fill = new SolidColorBrush(Mezclar(FondoAlto, Relieve, 0.25 + 0.6 * t)),
                        Stroke = new SolidColorBrush(Color.FromArgb(120, 106, 112, 120)), StrokeThickness = 0.6
                    });
                }
            }
        }

        /// <summary>
        /// Adds one closed, filled polygon, moved by dx and dy, to a context shared by many cells.
        /// Fewer than three points enclose no area and are skipped.
        /// </summary>
        private static void Figura(StreamGeometryContext ctx, Point[] puntos, double dx, double dy)
        {
            if (puntos.Length < 3) return;
            ctx.BeginFigure(new Point(puntos[0].X + dx, puntos[0].Y + dy), true, true);
            var resto = new List<Point>(puntos.Length - 1);
            for (int i = 1; i < puntos.Length; i++) resto.Add(new Point(puntos[i].X + dx, puntos[i].Y + dy));
            ctx.PolyLineTo(resto, true, false);
        }

        /// <summary>
        /// Blends each channel linearly with t clamped to 0..1 and truncates the result to a byte.
        /// Fondo to Sombra at 0.35 gives R = 158 + (76 − 158) × 0.35 = 129.3, stored as 129.
        /// </summary>
        private static Color Mezclar(Color a, Color b, double t)
        {
            if (t < 0) t = 0; if (t > 1) t = 1;
            return Color.FromRgb((byte)(a.R + (b.R - a.R) * t), (byte)(a.G + (b.G - a.G) * t), (byte)(a.B + (b.B - a.B) * t));
        }

        // ---------------------- Eventos ----------------------

        private void MarcarPersonalizado()
        {
            if (_cargando) return;
            // Resetting the preset combo with _cargando set keeps Diseno_Changed from reacting to
            // its own reset.
            if (CmbDiseno.SelectedIndex > 0) { _cargando = true; try { CmbDiseno.SelectedIndex = 0; } finally { _cargando = false; } }
        }

        private void Cambio()
        {
            // Editar un parámetro a mano sale siempre de los diseños predefinidos
            if (_cargando) return;
            // The preset is reset before recomputing, so the combo never shows a preset the form
            // no longer matches.
            MarcarPersonalizado();
            Recalcular();
        }

        private void Deslizador_Changed(object sender, RoutedPropertyChangedEventArgs<double> e) => Cambio();
        private void Ajuste_Changed(object sender, RoutedEventArgs e) => Cambio();
        private void Combo_Changed(object sender, SelectionChangedEventArgs e) => Cambio();
        private void Ajuste_Text(object sender, TextChangedEventArgs e) => Cambio();
        /// <summary>
        /// A resize only repaints the cached preview; the config is not re-read.
        /// </summary>
        private void Lienzo_SizeChanged(object sender, SizeChangedEventArgs e) => Dibujar();

        private void Diseno_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (_cargando) return;
            // Index 0 is 'custom', so preset i is at combo index i + 1; index 3 loads preset 2.
            int i = CmbDiseno.SelectedIndex - 1;
            if (i < 0 || i >= PatronMuroDisenos.Todos.Count) return;                 // «Personalizado»
            PatronMuroConfig nuevo = PatronMuroDisenos.Todos[i].Crear();
            nuevo.Semilla = _cfg.Semilla;        // el diseño no toca la semilla en curso
            nuevo.Imagen = _cfg.Imagen;          // ni la imagen ya cargada
            _cfg = nuevo;
            // Volcar mutes events while it writes the preset into the controls, so only the single
            // Recalcular below runs.
            Volcar(_cfg);
            Recalcular();
        }

        private void BtnSemilla_Click(object sender, RoutedEventArgs e)
        {
            // Setting the text raises TextChanged, which goes through Cambio, so the preview
            // updates and the preset drops to custom.
            TxtSemilla.Text = new Random().Next(1, 999999).ToString(CultureInfo.CurrentCulture);
        }

        private void BtnImagen_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog
            {
                Filter = Lang.Get("PM_ImageFilter") + "|*.png;*.jpg;*.jpeg;*.bmp;*.tif;*.tiff;*.gif",
                CheckFileExists = true
            };
            if (dlg.ShowDialog(this) != true) return;

            try
            {
                // Se reduce al pasar por el decodificador: 240 píxeles de ancho bastan para tantear un relieve
                // y no pesa nada tenga la foto 40 Mpx
                var bi = new BitmapImage();
                bi.BeginInit();
                bi.CacheOption = BitmapCacheOption.OnLoad;
                bi.UriSource = new Uri(dlg.FileName, UriKind.Absolute);
                // Only the width is set, so the height is decoded in proportion to it.
                bi.DecodePixelWidth = 240;
                bi.EndInit();

                // One byte of grey per pixel, so each byte is a brightness from 0 to 255.
                var gris = new FormatConvertedBitmap(bi, PixelFormats.Gray8, null, 0);
                int w = gris.PixelWidth, h = gris.PixelHeight;
                int rutaFila = (w + 3) & ~3;       // Gray8 se copia con filas a 32 bits
                // The row stride is rounded up to a multiple of four, so a 239-pixel row uses 240
                // bytes. The padding bytes are skipped when the values are read below.
                var bytes = new byte[rutaFila * h];
                gris.CopyPixels(bytes, rutaFila, 0);

                double[] datos = new double[w * h];
                for (int j = 0; j < h; j++)
                {
                    // Values are stored row by row from the top, normalised to 0..1.
                    for (int i = 0; i < w; i++) datos[j * w + i] = bytes[j * rutaFila + i] / 255.0;
                }

                // Stored on _cfg rather than in a control, so LeerFormulario keeps it and
                // Diseno_Changed carries it into presets. Cambio then recomputes the preview.
                _cfg.Imagen = new MapaImagen(w, h, datos);
                BtnImagen.ToolTip = System.IO.Path.GetFileName(dlg.FileName);
                Cambio();
            }
            catch (Exception ex)
            {
                // On any failure the previous image stays in place.
                Diagnostics2.ErrorLogger.LogException("MelmeBex", "PatronMuroWindow.BtnImagen_Click", ex.Message, ex);
                Diagnostics2.Dialogs.Error(Lang.Get("PM_ImageError"), Title);
            }
        }

        private void BtnGenerar_Click(object sender, RoutedEventArgs e)
        {
            using (BusyIndicator.Begin2(Lang.Get("Busy_Working"), ""))
            {
                // Se vuelve a leer: el formulario puede haberse editado tras el último cálculo
                Recalcular();
                PatronMuroPreview prev = _preview;
                // Nothing is built when the fresh preview has no cells.
                if (prev == null || prev.Celdas.Count == 0)
                {
                    Diagnostics2.Dialogs.Warning(Lang.Get("PM_ErrNoCells"), Title);
                    return;
                }

                ElementId matId = null;
                int curMat = CmbMaterial.SelectedIndex;
                // A material is passed only for solids; voids always send null. Index 0 yields the
                // null id and clears the remembered name.
                if (_cfg.Modo == ModoPatron.Solidos && curMat >= 0 && curMat < _materiales.Count)
                {
                    matId = _materiales[curMat];
                    _ultimoMaterial = curMat > 0 ? CmbMaterial.Items[curMat] as string : null;
                }

                // The preview just computed is passed along with the config and the chosen
                // material id.
                ExtrusionResult res = WallPatternBuilder.BuildPatternOnWall(_uiApp, _muro, _cfg, _cara, prev, matId);
                // The config is remembered for the session whether or not building succeeded.
                _ultima = _cfg.Clonar();

                if (res.Ok)
                {
                    var partes = new List<string>
                    {
                        string.Format(CultureInfo.CurrentCulture, Lang.Get("PM_Done"), res.Celdas, res.Extrusiones)
                    };
                    if (res.Omitidas > 0) partes.Add(string.Format(CultureInfo.CurrentCulture, Lang.Get("PM_Omitted"), res.Omitidas));
                    if (res.Reintentado) partes.Add(Lang.Get("PM_DoneSafe"));
                    Diagnostics2.Dialogs.ShowInfo(string.Join("  ·  ", partes), Title);
                    // A failed refresh is only logged; the success message has already been shown.
                    try { _uiApp.ActiveUIDocument?.RefreshActiveView(); }
                    catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("MelmeBex", "PatronMuroWindow.BtnGenerar_Click", ex); }
                }
                else
                {
                    Diagnostics2.Dialogs.Error(Explicar(res), Title);
                }

                // Re-checked after either outcome, so the button reflects the model as it is now.
                ActualizarRetirar();
            }
        }

        private void BtnRetirar_Click(object sender, RoutedEventArgs e)
        {
            using (BusyIndicator.Begin2(Lang.Get("Busy_Working"), ""))
            {
                // Returns how many were removed. Zero means there was nothing to take off, and
                // only an info message is shown.
                int retirados = WallPatternBuilder.RemoveWallPatternFamily(_muro.Document, _muro);
                if (retirados > 0) Diagnostics2.Dialogs.ShowInfo(Lang.Get("PM_Removed"), Title);
                else Diagnostics2.Dialogs.Info(Lang.Get("PM_NothingToRemove"), Title);

                ActualizarRetirar();
                try { _uiApp.ActiveUIDocument?.RefreshActiveView(); }
                catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("MelmeBex", "PatronMuroWindow.BtnRetirar_Click", ex); }
            }
        }

        private void ActualizarRetirar()
        {
            // If the check throws, the error is logged and the button keeps its previous state.
            try { BtnRetirar.IsEnabled = WallPatternBuilder.HasWallPatternFamily(_muro.Document, _muro); }
            catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("MelmeBex", "PatronMuroWindow.ActualizarRetirar", ex); }
        }

        private static string Explicar(ExtrusionResult res)
        {
            // Maps result codes to localised messages. Three family-related codes share one text,
            // RevitFail shows '?' when no detail came back, and any other code is shown raw inside
            // the generic message.
            switch (res.Mensaje)
            {
                case "NoTemplate":  return Lang.Get("PM_ErrNoTemplate");
                case "NoCut":       return Lang.Get("PM_ErrNoCut");
                case "NoCutFlag":   return Lang.Get("PM_ErrNoCutFlag");
                case "NoCells":     return Lang.Get("PM_ErrNoCells");
                case "NoSymbol":
                case "NoInstance":
                case "NoLoad":      return Lang.Get("PM_ErrNoFamily");
                case "NoGeometry":  return Lang.Get("PM_ErrNoGeometry");
                case "RevitFail":   return string.Format(CultureInfo.CurrentCulture, Lang.Get("PM_ErrRevit"), string.IsNullOrWhiteSpace(res.Detalle) ? "?" : res.Detalle);
                default:            return string.Format(CultureInfo.CurrentCulture, Lang.Get("PM_ErrGeneric"), res.Mensaje);
            }
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The window has no title bar, so a left press anywhere drags it. DragMove runs only
            // while the button is down, and any exception it throws is logged.
            if (e.ButtonState == MouseButtonState.Pressed)
            { try { DragMove(); } catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("MelmeBex", "PatronMuroWindow.Window_MouseLeftButtonDown", ex); } }
        }

        private void Btn_Exit_Click(object sender, RoutedEventArgs e) => Close();
    }
}

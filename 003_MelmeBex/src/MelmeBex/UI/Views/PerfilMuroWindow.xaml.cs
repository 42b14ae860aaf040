/*
 * Runs the fin editor window. The constructor starts from the last session's configuration (or a
 * new one sized to the wall face), fills the combos and materials, connects the curve, view and
 * section canvases to one change path, and writes the configuration into the controls with Volcar.
 * Every edit then goes through Cambio, which resets the design combo to custom and calls
 * Recalcular; Recalcular reads the form back into _cfg, rescales the height curve when the
 * orientation flips, rebuilds the preview with WallFinLayout and passes it to the view canvas. The
 * _cargando flag is the shared guard: while it is true, events raised by code writing to controls
 * do nothing, so filling a control never starts a recalculation loop. Generar recalculates once
 * more and hands the fresh preview to WallFinBuilder, while Retirar deletes the wall's fins; both
 * then refresh whether the remove button is enabled.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using MelmeBex.Localization;
using MelmeBex.Models.PerfilMuro;
using MelmeBex.UI.Controls;
using ContractDocuments;
using Diagnostics2;
using ViewTemplateDefaults;

namespace MelmeBex.UI.Views
{
    /// <summary>Ventanita "Perfil_muro" (estilo macOS): perfiles de aletas.</summary>
    public partial class PerfilMuroWindow : Window
    {
        /// <summary>La última configuración de la sesión, para retomarla en la próxima apertura.</summary>
        private static PerfilMuroConfig _ultima;

        /// <summary>El último material usado, para no tener que volver a elegirlo.</summary>
        private static string _ultimoMaterial;

        /// <summary>Las plantillas de sección del combo, con su clave de texto.</summary>
        private static readonly (PlantillaSeccion Plantilla, string Clave)[] Secciones = new[]
        {
            (PlantillaSeccion.Rectangulo, "PF_ShapeRect"),
            (PlantillaSeccion.Redondeado, "PF_ShapeRound"),
            (PlantillaSeccion.Capsula, "PF_ShapeCapsule"),
            (PlantillaSeccion.Aerodinamico, "PF_ShapeAirfoil"),
            (PlantillaSeccion.Lente, "PF_ShapeLens"),
            (PlantillaSeccion.Hoja, "PF_ShapeLeaf"),
            (PlantillaSeccion.Gota, "PF_ShapeDrop"),
            (PlantillaSeccion.Ala, "PF_ShapeWing"),
            (PlantillaSeccion.LamaCurva, "PF_ShapeCurvedBlade"),
            (PlantillaSeccion.Onda, "PF_ShapeWave"),
            (PlantillaSeccion.Triangulo, "PF_ShapeTri"),
            (PlantillaSeccion.Rombo, "PF_ShapeRhomb"),
            (PlantillaSeccion.Trapecio, "PF_ShapeTrapezoid"),
            (PlantillaSeccion.Hexagono, "PF_ShapeHex"),
            (PlantillaSeccion.Octogono, "PF_ShapeOctagon"),
            (PlantillaSeccion.MediaCana, "PF_ShapeHalfRound"),
            (PlantillaSeccion.PerfilT, "PF_ShapeT"),
            (PlantillaSeccion.PerfilL, "PF_ShapeL"),
            (PlantillaSeccion.PerfilU, "PF_ShapeU"),
            (PlantillaSeccion.PerfilI, "PF_ShapeI"),
            (PlantillaSeccion.PerfilZ, "PF_ShapeZ"),
            (PlantillaSeccion.Cruz, "PF_ShapeCross"),
            (PlantillaSeccion.Estrella, "PF_ShapeStar"),
            (PlantillaSeccion.Dentado, "PF_ShapeSerrated"),
            (PlantillaSeccion.Libre, "PF_ShapeFree")
        };

        /// <summary>El rosa de la ventanita.</summary>
        private static readonly System.Windows.Media.Color Perfil =
            System.Windows.Media.Color.FromRgb(0xE2, 0x3A, 0x4E);

        /// <summary>
        /// The window's wall, face and application stay fixed for its whole life. _cfg is the
        /// working configuration and is replaced outright when a predefined design is picked.
        /// _preview holds the last result of Recalcular, and that is what Generar builds from.
        /// </summary>
        private readonly UIApplication _uiApp;
        private readonly Wall _muro;
        private readonly WallFace _cara;
        private PerfilMuroConfig _cfg;
        private PerfilMuroPreview _preview;

        // Los materiales del combo; el primero (null) es «sin material».
        private readonly List<ElementId> _materiales = new List<ElementId>();

        // La curva que se edita ahora. Cambiar de canal no toca ninguna curva:
        // sólo cambia cuál se ve y a cuál arrastran los puntos.
        private CanalPerfil _canal = CanalPerfil.Altura;
        /// <summary>
        /// Starts true so that the events raised while the constructor fills the combos and runs
        /// Volcar are ignored; it is cleared only once the controls hold the configuration.
        /// </summary>
        private bool _cargando = true;

        public PerfilMuroWindow(UIApplication uiApp, Wall muro, WallFace cara)
        {
            InitializeComponent();
            _uiApp = uiApp;
            _muro = muro;
            _cara = cara;
            // Works on Clonar's result instead of the saved object itself, so edits here reach
            // _ultima only on close or on Generar; with nothing saved yet, Inicial fits a new
            // configuration to the face.
            _cfg = _ultima?.Clonar() ?? Inicial();

            LblMuro.Text = string.Format(CultureInfo.CurrentCulture,
                "{0}  ·  {1:0.00} × {2:0.00} m", muro.Name, cara.AnchoM, cara.AltoM);

            LlenarCombos();
            LlenarMateriales();

            // Both canvases report edits through Cambio. SeleccionarCanal gives the view canvas
            // the same active curve as the curve editor, so an edit made in the view must also
            // redraw the editor.
            Curva.Cambiada += (s, e) => Cambio();
            Vista.Cambiada += (s, e) => { Curva.Redibujar(); Cambio(); };
            // La sección editada a mano NO toma la plantilla: conserva su nombre
            // solamente si ya reproducía aquella forma.
            Seccion.Cambiada += (s, e) => SeccionEditada();
            // La última configuración sobrevive a la ventanita: siguiente vez se retoma.
            Closed += (s, e) => _ultima = _cfg.Clonar();

            // Volcar must run while _cargando is still true, and Recalcular must run after it is
            // cleared, because Recalcular returns at once while loading; this way the first
            // preview is computed once, from the completed form.
            Volcar();
            _cargando = false;
            ActualizarRetirar();
            Recalcular();
        }

        /// <summary>
        /// The height cap is AlturaMaxCm in metres, limited to the face height and never below 0.05
        /// m. The two starting points sit at 50% and 62% of that cap. For example, with AlturaMaxCm
        /// 800 on a 3 m face, 8 is cut to 3, which gives points at 1.5 and 1.86 m.
        /// </summary>
        private PerfilMuroConfig Inicial()
        {
            // La curva de altura arranca en metros, sin pasarse del alto de la cara.
            var cfg = new PerfilMuroConfig();
            var alta = cfg.AlturaMaxCm / 100;
            if (alta > _cara.AltoM) alta = _cara.AltoM;
            var altura = cfg.Curva(CanalPerfil.Altura);
            altura.Maximo = Math.Max(0.05, alta);
            altura.Definir(new double[] { altura.Maximo * 0.5, altura.Maximo * 0.62 });
            return cfg;
        }

        private void LlenarCombos()
        {
            CmbDiseno.Items.Add(Lang.Get("PF_D_Custom"));
            foreach (var d in PerfilMuroDisenos.Todos) CmbDiseno.Items.Add(Lang.Get(d.Clave));
            // This selection raises SelectionChanged, but Diseno_Changed ignores it because
            // _cargando is still true.
            CmbDiseno.SelectedIndex = 0;

            // Elsewhere the view, orientation and anchoring combos are read by casting
            // SelectedIndex to their enums, so these keys must stay in the enum order. Section
            // items follow the Secciones array, so each combo index equals its array index.
            foreach (var clave in new[] { "PF_ViewFront", "PF_ViewPlan", "PF_ViewSide", "PF_ViewIso" })
                CmbVista.Items.Add(Lang.Get(clave));
            CmbVista.SelectedIndex = 0;

            foreach (var s in Secciones) CmbSeccion.Items.Add(Lang.Get(s.Clave));
            foreach (var clave in new[] { "PF_O_Vertical", "PF_O_Horizontal" })
                CmbOrientacion.Items.Add(Lang.Get(clave));
            foreach (var clave in new[] { "PF_A_Start", "PF_A_Center", "PF_A_End" })
                CmbAnclaje.Items.Add(Lang.Get(clave));
        }

        /// <summary>
        /// Los materiales del modelo, ordenados por nombre; queda elegido el último usado.
        /// </summary>
        private void LlenarMateriales()
        {
            using (BusyIndicator.Begin2(Lang.Get("Busy_Working"), ""))
            {
                // _materiales and the combo items are appended in step, so index i in one always
                // matches index i in the other. Index 0 holds null, meaning no material.
                _materiales.Clear();
                _materiales.Add(null);
                CmbMaterial.Items.Add(Lang.Get("PM_MatNone"));

                var elegido = 0;
                try
                {
                    var materiales = new FilteredElementCollector(_muro.Document)
                        .OfClass(typeof(Material))
                        .Cast<Material>()
                        .OrderBy(m => m.Name, StringComparer.CurrentCultureIgnoreCase)
                        .ToList();

                    foreach (var material in materiales)
                    {
                        // The name match ignores case. elegido takes the index this material is
                        // about to get, which is _materiales.Count before the Add. If nothing
                        // matches, or no material was used before, the selection stays at 0.
                        if (string.Equals(material.Name, _ultimoMaterial, StringComparison.OrdinalIgnoreCase))
                            elegido = _materiales.Count;
                        _materiales.Add(material.Id);
                        CmbMaterial.Items.Add(material.Name);
                    }
                }
                catch (Exception ex)
                {
                    // On failure the lists keep whatever was added before the exception, and the
                    // selection falls back to the elegido found so far.
                    ErrorLogger.LogException("MelmeBex", "PerfilMuroWindow.LlenarMateriales", ex.Message, ex);
                }

                CmbMaterial.SelectedIndex = elegido;
            }
        }

        private void Volcar()
        {
            // The current flag is saved and restored in finally, so Volcar works both during
            // construction (already true) and later from Diseno_Changed without re-enabling events
            // too early. Without the guard, every control write below would fire Cambio.
            var de = _cargando;
            _cargando = true;
            try
            {
                // The orientation and anchoring enum values are used directly as combo indices.
                CmbOrientacion.SelectedIndex = (int)_cfg.Orientacion;
                CmbAnclaje.SelectedIndex = (int)_cfg.Anclaje;
                ChkInvertir.IsChecked = _cfg.Invertir;
                ChkVanos.IsChecked = _cfg.SaltarHuecos;
                TxtAncho.Text = _cfg.AnchoCm.ToString("0.#", CultureInfo.CurrentCulture);
                TxtSeparacion.Text = _cfg.SeparacionCm.ToString("0.#", CultureInfo.CurrentCulture);
                TxtFondo.Text = _cfg.FondoCm.ToString("0.#", CultureInfo.CurrentCulture);
                TxtMargen.Text = _cfg.MargenCm.ToString("0.#", CultureInfo.CurrentCulture);
                TxtAlturaMax.Text = _cfg.AlturaMaxCm.ToString("0", CultureInfo.CurrentCulture);

                ChkAltura.IsChecked = _cfg.Curva(CanalPerfil.Altura).Activa;
                ChkRotacion.IsChecked = _cfg.Curva(CanalPerfil.Rotacion).Activa;
                ChkTorsion.IsChecked = _cfg.Curva(CanalPerfil.Torsion).Activa;
                ChkEscala.IsChecked = _cfg.Curva(CanalPerfil.Escala).Activa;
                ChkSeparacion.IsChecked = _cfg.Curva(CanalPerfil.Separacion).Activa;

                // A template that is not in Secciones maps to index 0.
                CmbSeccion.SelectedIndex = IndiceSeccion(_cfg.Seccion.Plantilla);
                Seccion.Seccion = _cfg.Seccion;
                Vista.Seccion = _cfg.Seccion;

                // Called again so that the curve editor and view point at the curves of the
                // current _cfg, which is a new object after a design is picked.
                SeleccionarCanal(_canal);
            }
            finally { _cargando = de; }
        }

        private static int IndiceSeccion(PlantillaSeccion plantilla)
        {
            // Returns the first entry's index, 0, when the template is not listed.
            var i = Array.FindIndex(Secciones, s => s.Plantilla == plantilla);
            return i < 0 ? 0 : i;
        }

        /// <summary>El largo del eje en que va la altura (el ancho de la cara si es horizontal, si no el alto).</summary>
        private double LargoEje => _cfg.Horizontal ? _cara.AnchoM : _cara.AltoM;

        /// <summary>
        /// El tope de la curva de altura sale del campo, sin salirse nunca de la cara.
        /// </summary>
        private void AjustarRangoAltura()
        {
            // The field is read with the same limits as LeerFormulario and then capped by the face
            // axis. For example, a field of 800 on a 3 m axis gives min(8, 3) = 3, and a field of
            // 2 is raised to 5, which gives 0.05.
            var tope = Math.Min(
                Number(TxtAlturaMax.Text, 800, 5, 3000) / 100,
                LargoEje);
            // The floor keeps the curve range above zero even on a very small face.
            if (tope < 0.05) tope = 0.05;

            var curva = _cfg.Curva(CanalPerfil.Altura);
            // If the cap changed by less than 1e-6 the method returns, so Recortar runs only when
            // the cap really changes.
            if (Math.Abs(curva.Maximo - tope) < 1e-6)
                return;

            curva.Maximo = tope;
            curva.Recortar();
        }

        /// <summary>Vuelve editable una de las cinco curvas.</summary>
        private void SeleccionarCanal(CanalPerfil canal)
        {
            // Switching channels changes only which curve is shown and dragged; no curve values
            // are touched.
            _canal = canal;

            Resaltar(BoxAltura, canal == CanalPerfil.Altura);
            Resaltar(BoxRotacion, canal == CanalPerfil.Rotacion);
            Resaltar(BoxTorsion, canal == CanalPerfil.Torsion);
            Resaltar(BoxEscala, canal == CanalPerfil.Escala);
            Resaltar(BoxSeparacion, canal == CanalPerfil.Separacion);

            // La altura va en metros; las otras cuatro, en reglas propias.
            switch (canal)
            {
                case CanalPerfil.Rotacion:
                    Curva.Prefijo = "R"; Curva.Sufijo = "°"; Curva.Decimales = 0;
                    break;
                case CanalPerfil.Torsion:
                    Curva.Prefijo = "T"; Curva.Sufijo = "°"; Curva.Decimales = 0;
                    break;
                case CanalPerfil.Escala:
                    Curva.Prefijo = "S"; Curva.Sufijo = ""; Curva.Decimales = 2;
                    break;
                case CanalPerfil.Separacion:
                    Curva.Prefijo = "Δ"; Curva.Sufijo = " cm"; Curva.Decimales = 0;
                    break;
                default:
                    Curva.Prefijo = _cfg.Horizontal ? "L" : "H"; Curva.Sufijo = " m"; Curva.Decimales = 2;
                    break;
            }
            // The curve editor and the view receive the same curve object, so an edit made in
            // either one shows up in the other.
            Curva.Curva = _cfg.Curva(canal);
            Vista.Canal = canal;
            Vista.CurvaActiva = _cfg.Curva(canal);
            ActualizarPuntos();
        }

        private void Resaltar(Border caja, bool activo)
        {
            // The active box gets a new brush in the window's colour. Inactive boxes use the
            // MacOSGray2 resource, or a fixed grey when that resource cannot be found.
            caja.BorderBrush = activo
                ? (System.Windows.Media.Brush)new System.Windows.Media.SolidColorBrush(Perfil)
                : (TryFindResource("MacOSGray2") as System.Windows.Media.Brush)
                  ?? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xD1, 0xD1, 0xD6));
            caja.BorderThickness = new Thickness(activo ? 1.6 : 1.0);
        }

        private void ActualizarPuntos()
        {
            var n = _cfg.Curva(_canal).Puntos.Count;
            // PF_Points is a format string that takes the point count of the current channel.
            LblPuntos.Text = string.Format(CultureInfo.CurrentCulture, Lang.Get("PF_Points"), n);
        }

        // ------------------------------------------------------------------ la cara

        private void LeerFormulario()
        {
            // Math.Max turns the -1 of an empty selection into the first enum value.
            _cfg.Orientacion = (OrientacionPerfil)Math.Max(0, CmbOrientacion.SelectedIndex);
            _cfg.Anclaje = (AnclajePerfil)Math.Max(0, CmbAnclaje.SelectedIndex);
            // Every field is clamped by Number. For example, a width of "abc" gives the default 5,
            // and "0.1" is raised to the minimum 0.5.
            _cfg.AnchoCm = Number(TxtAncho.Text, 5, 0.5, 200);
            _cfg.SeparacionCm = Number(TxtSeparacion.Text, 5, 0, 500);
            _cfg.FondoCm = Number(TxtFondo.Text, 30, 0.5, 300);
            _cfg.MargenCm = Number(TxtMargen.Text, 5, 0, 1000);
            _cfg.AlturaMaxCm = Number(TxtAlturaMax.Text, 800, 5, 3000);
            _cfg.Invertir = ChkInvertir.IsChecked == true;
            _cfg.SaltarHuecos = ChkVanos.IsChecked == true;
            // The five Activa flags come from the checkboxes, so this method and Volcar must cover
            // the same channels.
            _cfg.Curva(CanalPerfil.Altura).Activa = ChkAltura.IsChecked == true;
            _cfg.Curva(CanalPerfil.Rotacion).Activa = ChkRotacion.IsChecked == true;
            _cfg.Curva(CanalPerfil.Torsion).Activa = ChkTorsion.IsChecked == true;
            _cfg.Curva(CanalPerfil.Escala).Activa = ChkEscala.IsChecked == true;
            _cfg.Curva(CanalPerfil.Separacion).Activa = ChkSeparacion.IsChecked == true;
        }

        private static double Number(string text, double porDefecto, double min, double max)
        {
            double v;
            // The text is parsed with the current culture first and with the invariant culture
            // only if that fails. Empty or unreadable text gives porDefecto.
            if (!double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out v) &&
                !double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out v))
                return porDefecto;
            if (double.IsNaN(v) || double.IsInfinity(v))
                return porDefecto;
            // Clamps into [min, max]; for example, Number("5000", 800, 5, 3000) returns 3000.
            return v < min ? min : (v > max ? max : v);
        }

        private void Recalcular()
        {
            // Ignored while the controls are being filled by code.
            if (_cargando) return;
            // Taken before LeerFormulario, because reading the form may change the orientation.
            var horizontalAntes = _cfg.Horizontal;
            LeerFormulario();

            // Al cambiar la orientación, el eje en que va la curva pasa a ser el
            // otro lado de la cara: el tope y los puntos se reescalan a él.
            if (horizontalAntes != _cfg.Horizontal)
            {
                // The new cap is the full length of the other axis. For example, switching to
                // horizontal on a face 6 m wide and 3 m tall gives largo 6 and AlturaMaxCm 600.
                // The field is written under the guard so that its TextChanged does not re-enter
                // this method.
                var largo = Math.Max(0.05, LargoEje);
                _cfg.AlturaMaxCm = Math.Round(largo * 100);
                var de = _cargando;
                _cargando = true;
                try { TxtAlturaMax.Text = _cfg.AlturaMaxCm.ToString("0", CultureInfo.CurrentCulture); }
                finally { _cargando = de; }

                var altura = _cfg.Curva(CanalPerfil.Altura);
                // With a cap of 3 and largo 6, the scale is 2, so a point at 1.5 moves to 3. A
                // scale of 1 is used when the cap is near zero, to avoid dividing by it.
                var escala = altura.Maximo > 1e-9 ? largo / altura.Maximo : 1;
                foreach (var p in altura.Puntos) p.Value *= escala;
                altura.Maximo = largo;
                altura.Recortar();
                // Refreshes the curve editor's H or L prefix for the new axis.
                SeleccionarCanal(_canal);
            }
            LblCanalAltura.Text = Lang.Get(_cfg.Horizontal ? "PF_Length" : "PF_Height");

            LblAlturaMax.Text = Lang.Get(_cfg.Horizontal ? "PF_MaxLength" : "PF_MaxHeight");
            // Skipping openings can only be switched on when the face has openings.
            ChkVanos.IsEnabled = _cara.Huecos.Count > 0;

            var altaAntes = _cfg.Curva(CanalPerfil.Altura).Maximo;
            AjustarRangoAltura();
            // The curve editor is redrawn only if the cap moved and the height curve is the one
            // being shown.
            if (Math.Abs(altaAntes - _cfg.Curva(CanalPerfil.Altura).Maximo) > 1e-6 &&
                _canal == CanalPerfil.Altura)
                Curva.Redibujar();
            ActualizarPuntos();

            // The preview is rebuilt from the whole configuration and the face size, openings and
            // outline, and is kept in _preview for Generar.
            _preview = WallFinLayout.BuildPreview(_cfg, _cara.AnchoM, _cara.AltoM,
                _cara.Huecos, _cara.Contorno);

            // The longest fin, or 0 when there are none, because Max throws on an empty sequence.
            var alta = _preview.Aletas.Count == 0 ? 0 : _preview.Aletas.Max(a => a.LargoM);
            var resumen = new List<string>
            {
                string.Format(CultureInfo.CurrentCulture,
                    Lang.Get(_cfg.Horizontal ? "PF_StatH" : "PF_Stat"),
                    _preview.Aletas.Count,
                    (_preview.PasoM * 100).ToString("0", CultureInfo.CurrentCulture),
                    alta.ToString("0.00", CultureInfo.CurrentCulture))
            };
            if (_preview.Huecos.Count > 0)
                resumen.Add(string.Format(CultureInfo.CurrentCulture, Lang.Get("PF_Openings"),
                    _preview.Huecos.Count, _preview.AletasCortadas));
            if (_preview.Truncado)
                resumen.Add(string.Format(CultureInfo.CurrentCulture, Lang.Get("PF_Truncated"), 1200));
            if (!_cfg.Seccion.Valida())
                resumen.Add(Lang.Get("PF_ErrShape"));

            // The view canvas gets the face thickness, anchoring and section together with the new
            // preview.
            Vista.EspesorM = _cara.EspesorM;
            Vista.Anclaje = _cfg.Anclaje;
            Vista.Seccion = _cfg.Seccion;
            Vista.Datos = _preview;
        }

        /// <summary>Tocar un control de detalle deja a "Diseños" en personalizado, para no mentir.</summary>
        private void MarcarPersonalizado()
        {
            // Does nothing while loading or when the combo is already custom. Because it continues
            // only when _cargando is false, setting it back to false afterwards restores the
            // earlier state, and the guard stops Diseno_Changed from running on this change.
            if (_cargando || CmbDiseno.SelectedIndex <= 0) return;
            _cargando = true;
            try { CmbDiseno.SelectedIndex = 0; }
            finally { _cargando = false; }
        }

        private void Cambio()
        {
            // The shared route for every edit: the design is marked custom first, then the preview
            // is rebuilt.
            if (_cargando) return;
            MarcarPersonalizado();
            Recalcular();
        }

        private void Diseno_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (_cargando) return;
            var i = CmbDiseno.SelectedIndex - 1;
            if (i < 0 || i >= PerfilMuroDisenos.Todos.Count) return; // 0 = "Personalizado"
            // Replaces _cfg with a new configuration built for the face. Volcar must then push it
            // into every control and rebind the curves, and Ajustar refits the view to the new
            // shape.
            _cfg = PerfilMuroDisenos.Todos[i].Crear(_cara.AnchoM, _cara.AltoM);
            Volcar();
            Recalcular();
            Vista.Ajustar();
        }

        private void Canal_Click(object sender, MouseButtonEventArgs e)
        {
            var caja = sender as Border;
            if (caja == null) return;
            int canal;
            // The layout's Tag values 0 to 4 are cast to CanalPerfil, so they must match that
            // enum's order.
            if (!int.TryParse(caja.Tag?.ToString(), NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out canal)) return;
            SeleccionarCanal((CanalPerfil)canal);
            // Marking the event handled stops it from bubbling up to the window handler, which
            // would otherwise start dragging the window.
            e.Handled = true;
        }

        private void Canal_Toggle(object sender, RoutedEventArgs e) => Cambio();

        private void Combo_Changed(object sender, SelectionChangedEventArgs e) => Cambio();

        private void Seccion_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (_cargando) return;
            var i = CmbSeccion.SelectedIndex;
            if (i < 0 || i >= Secciones.Length) return;
            // Choosing the free shape keeps the current section instead of applying a template.
            if (Secciones[i].Plantilla == PlantillaSeccion.Libre) return; // deja la actual

            // The template replaces the section shape; the section editor is redrawn before the
            // change goes through Cambio.
            _cfg.Seccion.Aplicar(Secciones[i].Plantilla);
            Seccion.Redibujar();
            Cambio();
        }

        private void BtnSimetria_Click(object sender, RoutedEventArgs e)
        {
            _cfg.Seccion.Simetrizar();
            Seccion.Redibujar();
            // Goes through SeccionEditada so that the combo is selected again from the symmetric
            // section's Plantilla.
            SeccionEditada();
        }

        /// <summary>La sección se tocó a mano: conserva su nombre sólo si seguía reproducida.</summary>
        private void SeccionEditada()
        {
            // Uses the same save-and-restore guard as Volcar. Selecting the combo under the guard
            // stops Seccion_Changed from applying the template over the manual edit.
            var de = _cargando;
            _cargando = true;
            try { CmbSeccion.SelectedIndex = IndiceSeccion(_cfg.Seccion.Plantilla); }
            finally { _cargando = de; }
            Cambio();
        }

        private void Vista_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (_cargando) return;
            // Only the view mode changes; the configuration and preview stay the same, so nothing
            // is recalculated.
            Vista.CambiarModo((VistaAleta)Math.Max(0, CmbVista.SelectedIndex));
        }

        private void BtnAjustar_Click(object sender, RoutedEventArgs e) => Vista.Ajustar();

        private void Ajuste_Changed(object sender, RoutedEventArgs e) => Cambio();

        private void Ajuste_Text(object sender, TextChangedEventArgs e) => Cambio();

        // ------------------------------------------------------------------ acciones

        private void BtnGenerar_Click(object sender, RoutedEventArgs e)
        {
            using (BusyIndicator.Begin2(Lang.Get("Busy_Working"), ""))
            {
                // Recalculates so that the build uses a preview of the form as it stands now.
                Recalcular();
                var p = _preview;
                // With no fins, a warning is shown and nothing is built.
                if (p == null || p.Aletas.Count == 0)
                {
                    Dialogs.ShowWarning(Lang.Get("PF_ErrNoFins"), Title);
                    return;
                }

                ElementId material = null;
                var idx = CmbMaterial.SelectedIndex;
                // Picking index 0 gives a null material and clears _ultimoMaterial. Any other name
                // is stored so that LlenarMateriales can select it again next time.
                if (idx >= 0 && idx < _materiales.Count)
                {
                    material = _materiales[idx];
                    _ultimoMaterial = idx > 0 ? CmbMaterial.Items[idx] as string : null;
                }

                var res = WallFinBuilder.BuildFinsIntoWall(_muro.Document, _muro, _cfg, _cara, p, material);

                // Lo que se acaba de trabajar vuelve a salir en la próxima apertura.
                _ultima = _cfg.Clonar();

                // The configuration was saved above whether or not the build succeeds.
                if (res.Succeeded)
                {
                    var partes = new List<string>
                    {
                        string.Format(CultureInfo.CurrentCulture,
                        Lang.Get(_cfg.Horizontal ? "PF_DoneH" : "PF_Done"), res.Aletas)
                    };
                    // A second part reports how many fins were left out, if any.
                    if (res.Omitidas > 0)
                        partes.Add(string.Format(CultureInfo.CurrentCulture, Lang.Get("PM_Omitted"), res.Omitidas));
                    Dialogs.ShowInfo(string.Join("  ·  ", partes), Title);
                    // A failure to refresh the view is only logged; the fins have already been
                    // built.
                    try { _uiApp.ActiveUIDocument?.RefreshActiveView(); }
                    catch (Exception ex)
                    {
                        ErrorLogger.LogException("MelmeBex", "PerfilMuroWindow.BtnGenerar_Click", ex);
                    }
                }
                else
                {
                    // The builder's code is turned into a message by Explicar.
                    Dialogs.ShowError(Explicar(res.Mensaje), Title);
                }
                // Runs after success and after failure, since either one may change whether the
                // wall has fins.
                ActualizarRetirar();
            }
        }

        private void BtnRetirar_Click(object sender, RoutedEventArgs e)
        {
            using (BusyIndicator.Begin2(Lang.Get("Busy_Working"), ""))
            {
                // The returned count decides which message is shown.
                var borradas = WallFinBuilder.DeleteWallFins(_muro.Document, _muro);
                if (borradas > 0)
                    Dialogs.ShowInfo(Lang.Get("PF_Removed"), Title);
                else
                    Dialogs.ShowInfo(Lang.Get("PF_NothingToRemove"), Title);
                ActualizarRetirar();
                try { _uiApp.ActiveUIDocument?.RefreshActiveView(); }
                catch (Exception ex)
                {
                    ErrorLogger.LogException("MelmeBex", "PerfilMuroWindow.BtnRetirar_Click", ex);
                }
            }
        }

        private void ActualizarRetirar()
        {
            try
            {
                // If the check throws, the button keeps its previous state.
                BtnRetirar.IsEnabled = WallFinBuilder.HasWallFins(_muro.Document, _muro);
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException("MelmeBex", "PerfilMuroWindow.ActualizarRetirar", ex);
            }
        }

        private static string Explicar(string codigo)
        {
            // Known codes get their own text; any other code is shown inside the generic error
            // message.
            switch (codigo)
            {
                case "NoFins": return Lang.Get("PF_ErrNoFins");
                case "NoSolids": return Lang.Get("PF_ErrNoSolids");
                case "BadShape": return Lang.Get("PF_ErrShape");
                default: return string.Format(CultureInfo.CurrentCulture, Lang.Get("PF_ErrGeneric"), codigo);
            }
        }

        // ------------------------------------------------------------------ ventana

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The window has no title bar, so pressing anywhere on it that is not handled first
            // moves the window; DragMove exceptions are only logged.
            if (e.ButtonState == MouseButtonState.Pressed)
            {
                try { DragMove(); }
                catch (Exception ex) { ErrorLogger.LogException("MelmeBex", "PerfilMuroWindow.Window_MouseLeftButtonDown", ex); }
            }
        }

        /// <summary>
        /// Closing raises Closed, which stores the configuration for the next window.
        /// </summary>
        private void Btn_Exit_Click(object sender, RoutedEventArgs e) => Close();
    }
}

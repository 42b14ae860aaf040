/*
 * Edits one ArmadoMuroConfig that applies to every wall passed in, while only the wall picked in
 * CmbMuro is drawn and checked. Each edit writes straight into Config and calls Replanificar,
 * which recomputes that wall's plan with PlanArmadoMuro.Calcular, redraws the canvas, refreshes
 * the automatic fields and the review list, and recomputes the total weight over all walls.
 * VolcarConfig copies Config into the controls with _cargando set, so their change handlers do not
 * write back. Undo and redo keep whole-config snapshots on two stacks: clicks push one before
 * changing anything, and text boxes take one on focus and push it on leaving only if Config
 * changed. Accepting saves Config as JSON, and the next opening loads it back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using RalnoVan.Services.MuroEspecial;
using RalnoVan.UI.Controls;
using Newtonsoft.Json;

namespace RalnoVan.UI.Views
{
    /// <summary>
    /// Armado de muros de contención y muros de sótano.
    /// </summary>
    public partial class MuroEspecialWindow : Window
    {
        /// <summary>
        /// Groups on the "Pantalla" tab, in row order. Seleccion also uses this list to switch to
        /// tab 0 when one of these groups is selected.
        /// </summary>
        private static readonly RalnoVan.Services.MuroEspecial.GrupoMuro[] GruposPantalla =
        {
            RalnoVan.Services.MuroEspecial.GrupoMuro.VerticalTierra,
            RalnoVan.Services.MuroEspecial.GrupoMuro.VerticalLibre,
            RalnoVan.Services.MuroEspecial.GrupoMuro.Baston,
            RalnoVan.Services.MuroEspecial.GrupoMuro.HorizontalTierra,
            RalnoVan.Services.MuroEspecial.GrupoMuro.HorizontalLibre,
        };
        /// <summary>
        /// Groups on the "Zapata" tab, which Seleccion maps to tab 1. Corona is in neither list and
        /// gets its own row in PanelCorona on the "Detalles" tab.
        /// </summary>
        private static readonly RalnoVan.Services.MuroEspecial.GrupoMuro[] GruposZapata =
        {
            RalnoVan.Services.MuroEspecial.GrupoMuro.ZapataInferior,
            RalnoVan.Services.MuroEspecial.GrupoMuro.ZapataSuperior,
            RalnoVan.Services.MuroEspecial.GrupoMuro.LongInferior,
            RalnoVan.Services.MuroEspecial.GrupoMuro.LongSuperior,
            RalnoVan.Services.MuroEspecial.GrupoMuro.Dentellon,
            RalnoVan.Services.MuroEspecial.GrupoMuro.DentellonLong,
        };

        /// <summary>
        /// Spacings in mm offered by the right-click menu, which labels them in cm, so 125 shows as
        /// "12.5 cm".
        /// </summary>
        private static readonly double[] Separaciones = { 100, 125, 150, 175, 200, 250, 300 };

        /// <summary>
        /// Settings file under the user's roaming application data folder. Guardar creates the
        /// folder before writing.
        /// </summary>
        private static string RutaGuardada => System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "RalnoVan", "muro_contencion.json");

        /// <summary>
        /// Copy of the caller's list, exposed read-only through Muros. BtnInvertir_Click changes
        /// the geometry of the wall that is shown.
        /// </summary>
        private readonly List<MuroVista> _muros;
        /// <summary>
        /// Bar types sorted by ascending Diametro. Every group combo and the diameter submenu list
        /// them in this order, and AsignarTipos relies on it to break ties.
        /// </summary>
        private readonly List<TipoBarraMuro> _tipos;
        /// <summary>
        /// Snapshots taken before each change. A new change always clears _rehacer, so redo only
        /// follows undo.
        /// </summary>
        private readonly Stack<ArmadoMuroConfig> _deshacer = new Stack<ArmadoMuroConfig>();
        private readonly Stack<ArmadoMuroConfig> _rehacer = new Stack<ArmadoMuroConfig>();
        /// <summary>
        /// One entry per group row built by FilaGrupo: the Border that gets highlighted, the on/off
        /// checkbox, the bar type combo and the spacing box.
        /// </summary>
        private readonly Dictionary<GrupoMuro, (Border Fila, CheckBox Activo, ComboBox Tipo, TextBox Sep)> _filas =
            new Dictionary<GrupoMuro, (Border, CheckBox, ComboBox, TextBox)>();
        /// <summary>
        /// Boxes for the optional detail parameters. A value of 0 in Config means automatic, and
        /// the box then shows the plan's computed value in italics.
        /// </summary>
        private readonly Dictionary<ParametroMuro, TextBox> _camposParametro =
            new Dictionary<ParametroMuro, TextBox>();

        /// <summary>
        /// Snapshot taken when a text box gets focus. CerrarEdicion compares it with Config when
        /// focus leaves and then sets it back to null.
        /// </summary>
        private ArmadoMuroConfig _antesDeEditar;
        /// <summary>
        /// Plan of the shown wall from the last Replanificar. EtiquetaDe, ActualizarAutos and the
        /// right-click menu read its bars, effective values and handles.
        /// </summary>
        private PlanMuro _plan = new PlanMuro();
        /// <summary>
        /// Set while code fills controls, so the change events this raises are ignored by the
        /// handlers.
        /// </summary>
        private bool _cargando;
        /// <summary>
        /// Set from the first ParametroCambiando of a canvas drag until ParametroConfirmado, so a
        /// whole drag makes one undo step.
        /// </summary>
        private bool _arrastrando;
        /// <summary>
        /// Index of the wall shown. Actual clamps it into the list's range.
        /// </summary>
        private int _actual;

        /// <summary>
        /// Settings edited by the dialog. Deshacer and Rehacer replace the whole object with a
        /// snapshot.
        /// </summary>
        public ArmadoMuroConfig Config { get; private set; }
        public IReadOnlyList<MuroVista> Muros => _muros;

        public MuroEspecialWindow(IList<MuroVista> muros, IList<TipoBarraMuro> tipos)
        {
            InitializeComponent();

            _muros = muros.ToList();
            _tipos = tipos.OrderBy(t => t.Diametro).ToList();

            // With no saved file, or one that fails to load, the defaults use the first wall's
            // height, so at least one wall is required.
            Config = Cargar() ?? ArmadoMuroConfig.PorDefecto(TipoMuro.Contencion, _muros[0].Geometria.Altura);
            // Must run before the rows are filled, so each group's Tipo is a name that exists in
            // the combos.
            AsignarTipos();

            // Mur_Count is a format string that receives the number of walls.
            TxtCount.Text = string.Format(Localization.Lang.Get("Mur_Count"), _muros.Count);
            foreach (var m in _muros) CmbMuro.Items.Add(m.Nombre);
            // Item order matters: CmbPata index 0 means heel and 1 toe, as VolcarConfig and
            // Detalle_Changed read it, and the CmbRemate index is cast straight to RemateSuperior.
            CmbPata.Items.Add(Localization.Lang.Get("Mur_LegHeel"));
            CmbPata.Items.Add(Localization.Lang.Get("Mur_LegToe"));
            CmbRemate.Items.Add(Localization.Lang.Get("Mur_FinishHook"));
            CmbRemate.Items.Add(Localization.Lang.Get("Mur_FinishCap"));
            CmbRemate.Items.Add(Localization.Lang.Get("Mur_FinishStraight"));

            // The rows fill _filas, which VolcarConfig iterates, so they have to exist before
            // VolcarConfig runs.
            Encabezado(PanelPantalla);
            foreach (var g in GruposPantalla) PanelPantalla.Children.Add(FilaGrupo(g));
            Encabezado(PanelZapata);
            foreach (var g in GruposZapata) PanelZapata.Children.Add(FilaGrupo(g));
            PanelCorona.Children.Add(FilaGrupo(GrupoMuro.Corona));

            // Each box's Tag holds the same enum name, which Campo_Changed parses back into
            // ParametroMuro.
            _camposParametro[ParametroMuro.Traslape] = TxtTraslape;
            _camposParametro[ParametroMuro.PataArranque] = TxtPataArranque;
            _camposParametro[ParametroMuro.LargoBaston] = TxtBaston;
            _camposParametro[ParametroMuro.PataCorona] = TxtPataCorona;
            _camposParametro[ParametroMuro.PataZapata] = TxtPataZapata;
            _camposParametro[ParametroMuro.Anclaje] = TxtAnclaje;

            // These boxes carry string Tags such as "Fc" or "RecTierra", which Campo_Changed
            // matches by name to pick the setting and its allowed range.
            foreach (var campo in new[] { TxtFc, TxtFy, TxtComercial, TxtRecTierra, TxtRecLibre,
                                          TxtRecCorona, TxtRecInferior, TxtRecSuperior, TxtRecLateral })
                Conectar(campo);
            foreach (var campo in _camposParametro.Values) Conectar(campo);

            // The canvas gets its texts through delegates. EtiquetaDe reads Config and _plan each
            // time it is called, so bar labels follow the latest edit.
            Lienzo.NombreGrupo = g => Localization.Lang.Get("Mur_G_" + g);
            Lienzo.Etiqueta    = EtiquetaDe;
            Lienzo.NombreParametro = p => Localization.Lang.Get("Mur_P_" + p);
            Lienzo.Texto = Localization.Lang.Get;
            // Canvas events: selection changes highlight a row, handle drags set parameters, right
            // click opens the menu and the toggle request switches the selected group on or off.
            Lienzo.SeleccionCambiada   += (_, __) => Seleccion();
            Lienzo.ParametroCambiando  += Lienzo_ParametroCambiando;
            Lienzo.ParametroConfirmado += Lienzo_ParametroConfirmado;
            Lienzo.MenuPedido          += Lienzo_MenuPedido;
            Lienzo.AlternarPedido      += (_, __) => AlternarSeleccionado();

            // Catches Ctrl+Z and Ctrl+Y before the focused control handles them.
            PreviewKeyDown += Ventana_PreviewKeyDown;

            // Controls are filled first. Setting SelectedIndex to 0 then raises CmbMuro_Changed,
            // which runs the first Replanificar.
            VolcarConfig();
            CmbMuro.SelectedIndex = 0;
        }

        #region Filas

        /// <summary>
        /// Header with the same column layout as the group rows, so titles line up with checkbox,
        /// combo and spacing box. Column 2 is only a gap.
        /// </summary>
        private void Encabezado(Panel panel)
        {
            var fila = Columnas(new Grid { Margin = new Thickness(0, 0, 0, 4) });
            fila.Children.Add(Rotulo(Localization.Lang.Get("Mur_ColGroup"), 0));
            fila.Children.Add(Rotulo(Localization.Lang.Get("Mur_ColBar"), 1));
            fila.Children.Add(Rotulo(Localization.Lang.Get("Mur_ColSpacing"), 3));
            panel.Children.Add(fila);
        }

        /// <summary>
        /// Shared layout: name column takes the rest, then 96 for the combo, a 6 gap and 62 for the
        /// spacing box.
        /// </summary>
        private static Grid Columnas(Grid grid)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(96) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(6) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(62) });
            return grid;
        }

        /// <summary>
        /// Small label whose brush is a resource reference, so it follows theme changes.
        /// </summary>
        private static TextBlock Rotulo(string texto, int columna)
        {
            var r = new TextBlock { Text = texto, FontSize = 10.5 };
            r.SetResourceReference(TextBlock.ForegroundProperty, "MacOSTextTertiary");
            Grid.SetColumn(r, columna);
            return r;
        }

        /// <summary>
        /// Builds one group row. Every control carries the group in its Tag, so a single handler
        /// per control kind can serve all rows.
        /// </summary>
        private FrameworkElement FilaGrupo(GrupoMuro g)
        {
            var grid = Columnas(new Grid());

            var activo = new CheckBox
            {
                Content = Localization.Lang.Get("Mur_G_" + g),
                Tag = g,
                FontSize = 11.5,
                VerticalAlignment = VerticalAlignment.Center
            };
            activo.SetResourceReference(FrameworkElement.StyleProperty, "MacOSCheckBoxStyle");
            activo.Click += Grupo_Click;
            grid.Children.Add(activo);

            var tipo = new ComboBox { Tag = g, Height = 26 };
            tipo.SetResourceReference(FrameworkElement.StyleProperty, "ProfessionalComboBoxStyle");
            tipo.SetResourceReference(ItemsControl.ItemContainerStyleProperty, "ProfessionalComboBoxItemStyle");
            // Items are names only. VolcarConfig selects by the Tipo string, and TipoGrupo_Changed
            // looks the type up again by name.
            foreach (var t in _tipos) tipo.Items.Add(t.Nombre);
            tipo.SelectionChanged += TipoGrupo_Changed;
            Grid.SetColumn(tipo, 1);
            grid.Children.Add(tipo);

            var sep = new TextBox { Tag = g, Height = 26, VerticalContentAlignment = VerticalAlignment.Center };
            sep.SetResourceReference(FrameworkElement.StyleProperty, "MacOSTextBox");
            sep.TextChanged += Separacion_Changed;
            // Separacion_Changed never calls Registrar, so the undo step for a spacing edit comes
            // from this focus snapshot and CerrarEdicion.
            sep.GotKeyboardFocus += (_, __) => _antesDeEditar = Config.Clonar();
            sep.LostKeyboardFocus += (_, __) => CerrarEdicion();
            Grid.SetColumn(sep, 3);
            grid.Children.Add(sep);

            var fila = new Border
            {
                Child = grid,
                Padding = new Thickness(4, 3, 4, 3),
                CornerRadius = new CornerRadius(6),
                Margin = new Thickness(-4, 0, -4, 3)
            };

            // Pulsar una fila la selecciona en el dibujo, de ambas maneras.
            fila.MouseLeftButtonUp += (_, __) =>
            {
                // Nothing happens when the group is already selected, so a second click on the
                // same row does nothing.
                if (Lienzo.Seleccionado != g) Lienzo.Seleccionar(g);
            };

            // Registers the row for VolcarConfig, ActualizarAutos and Seleccion.
            _filas[g] = (fila, activo, tipo, sep);
            return fila;
        }

        // El undo captura el estado ANTES del cambio, así que al entrar al campo no
        // basta con tomarlo: hay que confirmar el cambio al salir y, si cambió, empujar
        // el anterior a la pila.
        private void CerrarEdicion()
        {
            // No snapshot means no edit started through a focused box, so there is nothing to
            // push.
            if (_antesDeEditar == null) return;
            // Compares by JSON text, so only a real difference counts. Tabbing through a box
            // without changing it pushes nothing.
            if (JsonConvert.SerializeObject(_antesDeEditar) != JsonConvert.SerializeObject(Config))
            {
                _deshacer.Push(_antesDeEditar);
                // A new change invalidates the redo history.
                _rehacer.Clear();
                Botones();
            }
            _antesDeEditar = null;
        }

        /// <summary>
        /// For immediate changes: callers must call this before writing to Config, so the snapshot
        /// holds the previous state.
        /// </summary>
        private void Registrar()
        {
            _deshacer.Push(Config.Clonar());
            _rehacer.Clear();
            Botones();
        }

        private void Botones()
        {
            // Buttons follow the stack sizes after every push, pop or replan.
            BtnDeshacer.IsEnabled = _deshacer.Count > 0;
            BtnRehacer.IsEnabled = _rehacer.Count > 0;
        }

        /// <summary>
        /// On focus: snapshot and select all, so typing replaces the value. On leaving: close the
        /// undo step and refresh the automatic fields, which puts the computed value back in
        /// italics if the box was left blank.
        /// </summary>
        private void Conectar(TextBox campo)
        {
            campo.TextChanged += Campo_Changed;
            campo.GotKeyboardFocus += (_, __) => { _antesDeEditar = Config.Clonar(); campo.SelectAll(); };
            campo.LostKeyboardFocus += (_, __) => { CerrarEdicion(); ActualizarAutos(); };
        }

        #endregion

        #region Estado

        /// <summary>
        /// Clamped index: with three walls, an _actual of 5 reads wall 2, and a negative value
        /// reads wall 0.
        /// </summary>
        private MuroVista Actual => _muros[Math.Max(0, Math.Min(_actual, _muros.Count - 1))];

        /// <summary>
        /// For each configurable group, keeps the stored Tipo if a type has that name; otherwise
        /// takes the nearest diameter. Example: stored 14 with types 12 and 16 is a tie, and the
        /// stable sort on the ascending list gives 12. Tipo and Diametro are then both overwritten
        /// so they agree. With no types, Config is left as it is.
        /// </summary>
        private void AsignarTipos()
        {
            if (_tipos.Count == 0) return;
            foreach (var grupo in ArmadoMuroConfig.Configurables)
            {
                var acero = Config[grupo];
                var tipo = _tipos.FirstOrDefault(t => t.Nombre == acero.Tipo)
                           ?? _tipos.OrderBy(t => Math.Abs(t.Diametro - acero.Diametro)).First();
                acero.Tipo = tipo.Nombre;
                acero.Diametro = tipo.Diametro;
            }
        }

        /// <summary>
        /// Whole millimetres, no decimals, in invariant culture.
        /// </summary>
        private static string Mm(double valor) => valor.ToString("0", CultureInfo.InvariantCulture);
        /// <summary>
        /// Accepts comma or dot as decimal mark: "12,5" reads as 12.5. Null or blank text fails.
        /// </summary>
        private static bool Leer(string texto, out double valor) =>
            double.TryParse(
                (texto ?? "").Trim().Replace(',', '.'),
                NumberStyles.Float, CultureInfo.InvariantCulture, out valor);

        /// <summary>
        /// Copies Config into every control. The flag is cleared in finally, so it is reset even if
        /// a setter throws.
        /// </summary>
        private void VolcarConfig()
        {
            _cargando = true;
            try
            {
                // Each radio change raises Tipo_Checked, which returns because _cargando is set.
                RbContencion.IsChecked = Config.Tipo == TipoMuro.Contencion;
                RbSotano.IsChecked = Config.Tipo == TipoMuro.Sotano;
                RbCisterna.IsChecked = Config.Tipo == TipoMuro.Cisterna;

                TxtFc.Text = Config.Fc.ToString("0.#", CultureInfo.InvariantCulture);
                TxtFy.Text = Config.Fy.ToString("0", CultureInfo.InvariantCulture);
                // LongitudComercial is kept in mm and shown in m: 12000 shows as "12".
                TxtComercial.Text = (Config.LongitudComercial / 1000).ToString("0.##", CultureInfo.InvariantCulture);
                TxtRecTierra.Text = Mm(Config.RecTierra);
                TxtRecLibre.Text = Mm(Config.RecLibre);
                TxtRecCorona.Text = Mm(Config.RecCorona);
                TxtRecInferior.Text = Mm(Config.RecZapataInferior);
                TxtRecSuperior.Text = Mm(Config.RecZapataSuperior);
                TxtRecLateral.Text = Mm(Config.RecLateral);

                ChkArranques.IsChecked = Config.ConArranques;
                ChkWireTies.IsChecked = Config.ConAmarres;
                CmbPata.SelectedIndex = Config.PataHaciaTalon ? 0 : 1;
                // Relies on the CmbRemate item order matching the RemateSuperior values.
                CmbRemate.SelectedIndex = (int)Config.Remate;

                foreach (var kv in _filas)
                {
                    var acero = Config[kv.Key];
                    kv.Value.Activo.IsChecked = acero.Activo;
                    kv.Value.Tipo.SelectedItem = acero.Tipo;
                    kv.Value.Sep.Text = Mm(acero.Separacion);
                }

                foreach (var kv in _camposParametro)
                {
                    var valor = Config.Parametro(kv.Key);
                    // A value of 0 or less shows blank. ActualizarAutos fills in the computed
                    // value afterwards.
                    kv.Value.Text = valor > 0 ? Mm(valor) : "";
                }
            }
            finally { _cargando = false; }
        }

        /// <summary>
        /// Habilita lo que que tiene sentido y muestra solo en cursiva los valores que
        /// trae calculados el programa. No los completa: escribirlos los fija a cada
        /// muro y deja de adaptarse.
        /// </summary>
        private void ActualizarAutos()
        {
            // The shown wall's geometry decides which parameters and groups apply.
            var g = Actual.Geometria;

            _cargando = true;
            try
            {
                foreach (var kv in _camposParametro)
                {
                    var campo = kv.Value;
                    // For example, Anclaje only applies to walls without footing, Traslape needs a
                    // footing and starter bars, and PataCorona needs a top finish that is not
                    // straight.
                    var habilitado = kv.Key switch
                    {
                        ParametroMuro.Anclaje     => !g.TieneZapata,
                        ParametroMuro.Traslape    => g.TieneZapata && Config.ConArranques,
                        ParametroMuro.PataArranque or
                        ParametroMuro.PataZapata  => g.TieneZapata,
                        ParametroMuro.LargoBaston => g.TieneZapata && Config[GrupoMuro.Baston].Activo,
                        ParametroMuro.PataCorona  => Config.Remate != RemateSuperior.Recto,
                        _                         => true
                    };
                    campo.IsEnabled = habilitado;

                    // A stored value of 0 or less means the plan decides.
                    var auto = Config.Parametro(kv.Key) <= 0;
                    // The box being typed in is left alone, because every keystroke replans and
                    // would otherwise overwrite the text.
                    if (campo.IsKeyboardFocusWithin) continue;
                    if (auto)
                    {
                        // Shows the plan's effective value only when the box is enabled and the
                        // plan has one. Since _cargando is set, Campo_Changed ignores this text
                        // and the setting stays at 0.
                        campo.Text = habilitado && _plan.Efectivos.TryGetValue(kv.Key, out var ef) ? Mm(ef) : "";
                        campo.FontStyle = FontStyles.Italic;
                        campo.SetResourceReference(Control.ForegroundProperty, "MacOSTextTertiary");
                        campo.ToolTip = Localization.Lang.Get("Mur_Auto");
                    }
                    else
                    {
                        campo.FontStyle = FontStyles.Normal;
                        campo.SetResourceReference(Control.ForegroundProperty, "MacOSText");
                        campo.ToolTip = null;
                    }
                }

                foreach (var kv in _filas)
                {
                    // Groups that do not apply to this geometry are greyed to 45% and disabled,
                    // but their Activo flag in Config is not changed.
                    var aplica = kv.Key switch
                    {
                        GrupoMuro.Dentellon or GrupoMuro.DentellonLong => g.TieneDentellon,
                        GrupoMuro.Baston or GrupoMuro.ZapataInferior or GrupoMuro.ZapataSuperior or
                        GrupoMuro.LongInferior or GrupoMuro.LongSuperior => g.TieneZapata,
                        GrupoMuro.Corona => Config.Remate == RemateSuperior.Horquilla,
                        _ => true
                    };
                    kv.Value.Fila.IsEnabled = aplica;
                    kv.Value.Fila.Opacity = aplica ? 1 : 0.45;
                }
            }
            finally { _cargando = false; }
        }

        private void Replanificar(bool encuadrar)
        {
            var muro = Actual;
            // The plan goes first, because everything after it reads _plan. encuadrar asks the
            // canvas to reframe, which happens when the wall changes or is mirrored.
            _plan = PlanArmadoMuro.Calcular(muro.Geometria, Config);

            Lienzo.Mostrar(muro.Geometria, _plan, Config, encuadrar);
            TxtForma.Text = Forma(muro.Geometria);

            // Runs after the new plan so the italic automatic values are current.
            ActualizarAutos();
            Revision();
            // Peso covers all walls even though only one is drawn.
            Peso();
            Botones();
        }

        private string Forma(GeometriaMuro g)
        {
            // Example: H 3000, L 12000, base 300 gives "… · H 3.00 m · L 12.00 m · e 0.30 m".
            var s = Localization.Lang.Get("Mur_Shape_" + g.Forma) +
                    "  ·  H " + Metros(g.Altura) +
                    "  ·  L " + Metros(g.Largo) +
                    "  ·  e " + Metros(g.EspesorBase);
            // A taper is shown only when the crown is more than 5 mm thinner: base 300 and crown
            // 200 give "e 0.30 m–0.20 m".
            if (g.EspesorCorona < g.EspesorBase - 5) s += "–" + Metros(g.EspesorCorona);
            if (g.TieneZapata) s += "  ·  B " + Metros(g.AnchoZapata);
            if (g.TieneDentellon) s += "  ·  " + Localization.Lang.Get("Mur_WithKey");
            return s;
        }

        private static string Metros(double mm) =>
            (mm / 1000.0).ToString("0.00", CultureInfo.InvariantCulture) + " m";

        private void Peso()
        {
            double kg = 0;
            int piezas = 0;
            foreach (var muro in _muros)
            {
                // Each wall gets its own plan from its own geometry, because Config applies to all
                // of them.
                var plan = PlanArmadoMuro.Calcular(muro.Geometria, Config);
                kg += plan.PesoKg(muro.Geometria.Largo, Config.RecExtremos, Config.LongitudComercial,
                                  d => PlanArmadoMuro.Traslape(d, Config));
                piezas += plan.Piezas(muro.Geometria.Largo, Config.RecExtremos, Config.LongitudComercial,
                                      PlanArmadoMuro.Traslape(16, Config));
            }
            // Mur_Weight is formatted with the kilograms and piece count, in invariant culture.
            TxtPeso.Text = string.Format(CultureInfo.InvariantCulture,
                Localization.Lang.Get("Mur_Weight"), kg, piezas);
        }

        private void Revision()
        {
            // The review list is rebuilt from scratch on every replan, for the shown wall only.
            PanelRevision.Children.Clear();
            foreach (var obs in RevisionMuro.Revisar(Actual.Geometria, Config))
            {
                // The transparent background makes the whole row clickable, not just the dot and
                // the text.
                var fila = new DockPanel { Margin = new Thickness(0, 2, 0, 2), Background = Brushes.Transparent };
                var punto = new Ellipse { Width = 8, Height = 8, Margin = new Thickness(0, 4, 7, 0),
                                          VerticalAlignment = VerticalAlignment.Top };
                punto.SetResourceReference(Shape.FillProperty,
                    obs.Nivel == NivelRevision.Error ? "MacOSRed"
                    : obs.Nivel == NivelRevision.Aviso ? "MacOSOrange" : "MacOSGreen");
                DockPanel.SetDock(punto, Dock.Left);
                fila.Children.Add(punto);

                // The group name prefix is added only for spacing messages, whose keys start with
                // "Mur_RevSpacing". The other messages are formatted from their own data.
                var texto = new TextBlock
                {
                    Text = (obs.Grupo is GrupoMuro g && obs.Clave.StartsWith("Mur_RevSpacing", StringComparison.Ordinal)
                            ? Localization.Lang.Get("Mur_G_" + g) + ": " : "") +
                           string.Format(CultureInfo.InvariantCulture,
                                         Localization.Lang.Get(obs.Clave), obs.Datos),
                    FontSize = 11,
                    TextWrapping = TextWrapping.Wrap
                };
                texto.SetResourceReference(TextBlock.ForegroundProperty, "MacOSTextSecondary");
                fila.Children.Add(texto);

                // Messages tied to a group become clickable and select that group on the canvas.
                if (obs.Grupo is GrupoMuro grupo)
                {
                    fila.Cursor = Cursors.Hand;
                    fila.MouseLeftButtonUp += (_, __) => Lienzo.Seleccionar(grupo);
                }
                PanelRevision.Children.Add(fila);
            }
        }

        /// <summary>
        /// Builds the canvas label "Tipo @ spacing": 150 mm gives "@ 15 cm". A blank Tipo falls
        /// back to "Ø" plus the diameter.
        /// </summary>
        private string EtiquetaDe(GrupoMuro g)
        {
            var acero = Config[g];
            var nombre = string.IsNullOrWhiteSpace(acero.Tipo)
                ? $"Ø{acero.Diametro:0}" : acero.Tipo;

            if (g == GrupoMuro.DentellonLong)
            {
                // For DentellonLong the label is a count instead, adding the points of every bar
                // of that group in the current plan.
                var piezas = _plan.De(g).Sum(b => b.Puntos.Count);
                return $"{piezas} × {nombre}";
            }
            return nombre + " @ " + (acero.Separacion / 10.0).ToString("0.#", CultureInfo.InvariantCulture) + " cm";
        }

        #endregion

        #region Selección

        private void Seleccion()
        {
            // Highlights the row of Controlador(g) rather than g itself, the same group the menu
            // and AlternarSeleccionado edit.
            var activo = Lienzo.Seleccionado is GrupoMuro g
                ? ArmadoMuroConfig.Controlador(g) : (GrupoMuro?)null;

            foreach (var kv in _filas)
            {
                if (kv.Key == activo)
                    kv.Value.Fila.SetResourceReference(Border.BackgroundProperty, "MacOSBackground");
                else
                    kv.Value.Fila.Background = Brushes.Transparent;
            }

            if (activo.HasValue)
            {
                // Brings the tab holding the highlighted row to the front.
                if (GruposPantalla.Contains(activo.Value)) TabGrupos.SelectedIndex = 0;
                else if (GruposZapata.Contains(activo.Value)) TabGrupos.SelectedIndex = 1;
                else if (activo.Value == GrupoMuro.Corona) TabGrupos.SelectedIndex = 2;
            }
        }

        #endregion

        #region Eventos del editor

        private void Grupo_Click(object sender, RoutedEventArgs e)
        {
            if (_cargando || sender is not CheckBox cb || cb.Tag is not GrupoMuro g) return;
            // Snapshot first, so undo gets back the previous on/off state.
            Registrar();
            Config[g].Activo = cb.IsChecked == true;
            Replanificar(false);
        }

        private void TipoGrupo_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (_cargando || sender is not ComboBox cb || cb.Tag is not GrupoMuro g
                || cb.SelectedItem is not string nombre) return;

            // An unknown name leaves Config unchanged and records nothing.
            var tipo = _tipos.FirstOrDefault(t => t.Nombre == nombre);
            if (tipo == null) return;

            Registrar();
            Config[g].Tipo = tipo.Nombre;
            Config[g].Diametro = tipo.Diametro;
            Replanificar(false);
        }

        private void Separacion_Changed(object sender, TextChangedEventArgs e)
        {
            if (_cargando || sender is not TextBox tb || tb.Tag is not GrupoMuro g) return;
            // Only 50 to 1000 mm is taken while typing: entering 150 goes through "1" and "15",
            // which are ignored, and then applies 150. Unreadable text leaves the last valid
            // value.
            if (!Leer(tb.Text, out var s) || s < 50 || s > 1000) return;
            Config[g].Separacion = s;
            Replanificar(false);
        }

        private void Campo_Changed(object sender, TextChangedEventArgs e)
        {
            if (_cargando || sender is not TextBox tb || tb.Tag is not string etiqueta) return;

            // A blank box stands for 0. For the material and cover fields 0 is out of range and
            // ignored, so only detail parameters can go back to automatic.
            var vacio = tb.Text.Trim().Length == 0;
            if (!vacio && !Leer(tb.Text, out _)) return;
            // Fills valor. For a blank box the parse fails and valor is set to 0 right after.
            Leer(tb.Text, out var valor);
            if (vacio) valor = 0; // En blanco = automático.

            switch (etiqueta)
            {
                // Each field has its own range in Config units. A value out of range returns
                // before Replanificar, so Config keeps its last good value.
                case "Fc": if (valor >= 14 && valor <= 90) Config.Fc = valor; else return; break;
                case "Fy": if (valor >= 280 && valor <= 700) Config.Fy = valor; else return; break;
                // Typed in metres and stored in mm: 12 becomes 12000.
                case "Comercial": if (valor >= 3 && valor <= 18) Config.LongitudComercial = valor * 1000; else return; break;
                case "RecTierra": if (valor >= 15 && valor <= 150) Config.RecTierra = valor; else return; break;
                case "RecLibre": if (valor >= 15 && valor <= 150) Config.RecLibre = valor; else return; break;
                case "RecCorona": if (valor >= 15 && valor <= 150) Config.RecCorona = valor; else return; break;
                case "RecInferior": if (valor >= 20 && valor <= 150) Config.RecZapataInferior = valor; else return; break;
                case "RecSuperior": if (valor >= 20 && valor <= 150) Config.RecZapataSuperior = valor; else return; break;
                case "RecLateral": if (valor >= 20 && valor <= 150) Config.RecLateral = valor; else return; break;
                default:
                    // The Tag names a ParametroMuro. 0 to 20000 is accepted, 0 meaning automatic.
                    // A typed value switches the box to normal style right away.
                    if (!Enum.TryParse(etiqueta, out ParametroMuro p)) return;
                    if (valor < 0 || valor > 20000) return;
                    Config.FijarParametro(p, valor);
                    tb.FontStyle = FontStyles.Normal;
                    tb.SetResourceReference(Control.ForegroundProperty, "MacOSText");
                    break;
            }
            Replanificar(false);
        }

        private void Detalle_Click(object sender, RoutedEventArgs e)
        {
            if (_cargando) return;
            Registrar();
            // Only reads ChkArranques. Amarres have their own handler.
            Config.ConArranques = ChkArranques.IsChecked == true;
            Replanificar(false);
        }

        // Los amarres no cambian la geometría, solo la malla de alambre.
        private void Amarres_Click(object sender, RoutedEventArgs e)
        {
            if (_cargando) return;
            Registrar();
            // Only the flag changes. No replan runs, so the drawing, review and weight are not
            // refreshed.
            Config.ConAmarres = ChkWireTies.IsChecked == true;
        }

        private void Detalle_Changed(object sender, SelectionChangedEventArgs e)
        {
            // Does nothing before the window is loaded. Both combos share this handler, so both
            // are read on every change.
            if (_cargando || !IsLoaded) return;
            Registrar();
            Config.PataHaciaTalon = CmbPata.SelectedIndex != 1;

            // No selection (-1) falls back to the first finish.
            var remate = (RemateSuperior)Math.Max(0, CmbRemate.SelectedIndex);
            if (remate != Config.Remate)
            {
                // A new finish resets PataCorona to automatic and switches Corona on only for
                // Horquilla. VolcarConfig then shows both changes in the row and the parameter
                // box.
                Config.Remate = remate;
                Config.PataCorona = 0;
                Config[GrupoMuro.Corona].Activo = remate == RemateSuperior.Horquilla;
                VolcarConfig();
            }
            Replanificar(false);
        }

        private void Tipo_Checked(object sender, RoutedEventArgs e)
        {
            if (_cargando || !IsLoaded) return;
            // Checked fires only for the button that became checked, and a repeat of the current
            // type returns before recording anything.
            var tipo = RbSotano.IsChecked == true ? TipoMuro.Sotano
                     : RbCisterna.IsChecked == true ? TipoMuro.Cisterna : TipoMuro.Contencion;
            if (tipo == Config.Tipo) return;

            Registrar();
            Config.Tipo = tipo;
            // Switching wall type resets the typical layout for the shown wall's height and
            // matches the bar types again. Detail parameters are kept.
            Config.Tipico(Actual.Geometria.Altura);
            AsignarTipos();
            VolcarConfig();
            Replanificar(false);
        }

        private void BtnTipico_Click(object sender, RoutedEventArgs e)
        {
            Registrar();
            Config.Tipico(Actual.Geometria.Altura);
            // Unlike a type change, this also puts every detail parameter back to automatic.
            foreach (ParametroMuro p in Enum.GetValues(typeof(ParametroMuro)))
                Config.FijarParametro(p, 0);
            AsignarTipos();
            VolcarConfig();
            Replanificar(false);
        }

        private void BtnInvertir_Click(object sender, RoutedEventArgs e)
        {
            var muro = Actual;
            // Only the shown wall is mirrored. This is not kept on the undo stacks, and Invertido
            // flips on every press.
            muro.Geometria = muro.Geometria.Espejada();
            muro.Invertido = !muro.Invertido;
            Replanificar(true);
        }

        private void CmbMuro_Changed(object sender, SelectionChangedEventArgs e)
        {
            // -1 happens when the selection is cleared. Since Config is shared, switching walls
            // changes only the geometry drawn and checked.
            if (CmbMuro.SelectedIndex < 0) return;
            _actual = CmbMuro.SelectedIndex;
            Replanificar(true);
        }

        /// <summary>
        /// El corte, el frente y la perspectiva son un único lienzo.
        /// No hay página aparte para el 3D.
        /// </summary>
        private void Vista_Checked(object sender, RoutedEventArgs e)
        {
            // Lienzo is null until InitializeComponent has created it, so a Checked event raised
            // before that returns here.
            if (Lienzo == null) return;
            Lienzo.Vista = Rb3D.IsChecked == true ? VistaMuro.TresD
                         : RbAlzado.IsChecked == true ? VistaMuro.Alzado : VistaMuro.Seccion;
            // The face choice only matters in elevation, so it is shown only there.
            PanelCara.Visibility = Lienzo.Vista == VistaMuro.Alzado
                ? Visibility.Visible : Visibility.Collapsed;
        }

        private void Cara_Checked(object sender, RoutedEventArgs e)
        {
            if (Lienzo == null) return;
            Lienzo.CaraTierraEnAlzado = RbCaraTierra.IsChecked == true;
        }

        private void Capas_Click(object sender, RoutedEventArgs e)
        {
            // Both layers are read on every click, so one handler serves both checkboxes.
            Lienzo.MostrarCotas = ChkCotas.IsChecked == true;
            Lienzo.MostrarRotulos = ChkRotulos.IsChecked == true;
        }

        private void BtnEncuadrar_Click(object sender, RoutedEventArgs e) => Lienzo.Encuadrar();
        private void BtnDeshacer_Click(object sender, RoutedEventArgs e) => Deshacer();
        private void BtnRehacer_Click(object sender, RoutedEventArgs e) => Rehacer();

        private void Deshacer()
        {
            if (_deshacer.Count == 0) return;
            // The current state goes to redo, and the popped snapshot becomes the live Config that
            // later edits write into.
            _rehacer.Push(Config.Clonar());
            Config = _deshacer.Pop();
            // The controls are refilled before replanning, so they show the restored values.
            VolcarConfig();
            Replanificar(false);
        }

        private void Rehacer()
        {
            if (_rehacer.Count == 0) return;
            // Mirror image of Deshacer: the current state goes back onto the undo stack.
            _deshacer.Push(Config.Clonar());
            Config = _rehacer.Pop();
            VolcarConfig();
            Replanificar(false);
        }

        private void Ventana_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Si el foco está en un campo de texto, Ctrl+Z es el deshacer del campo,
            // no el del armado: se respeta.
            if (Keyboard.FocusedElement is TextBox) return;
            // Only Ctrl combinations. Marking them handled stops them from reaching other
            // controls.
            if ((Keyboard.Modifiers & ModifierKeys.Control) == 0) return;

            if (e.Key == Key.Z) { Deshacer(); e.Handled = true; }
            else if (e.Key == Key.Y) { Rehacer(); e.Handled = true; }
        }

        private void Lienzo_ParametroCambiando(object sender, ParametroMuroEventArgs e)
        {
            // Only the first change of a drag records a snapshot. Later ones just write the value
            // and replan.
            if (!_arrastrando) { Registrar(); _arrastrando = true; }
            Config.FijarParametro(e.Parametro, e.Valor);
            Replanificar(false);
        }

        private void Lienzo_ParametroConfirmado(object sender, ParametroMuroEventArgs e)
        {
            // A confirmation without any change events before it, such as a single click, still
            // records one step. The flag is then reset for the next drag.
            if (!_arrastrando) Registrar();
            _arrastrando = false;
            Config.FijarParametro(e.Parametro, e.Valor);
            // Refills the controls so the parameter box shows the new fixed value.
            VolcarConfig();
            Replanificar(false);
        }

        private void AlternarSeleccionado()
        {
            if (Lienzo.Seleccionado == null) return;
            // Acts on the controlling group, the same one Seleccion highlights. The canvas's
            // toggle request and the menu's remove item both come here.
            var grupo = ArmadoMuroConfig.Controlador(Lienzo.Seleccionado.Value);
            Registrar();
            Config[grupo].Activo = !Config[grupo].Activo;
            // A group switched off is deselected on the canvas.
            if (!Config[grupo].Activo) Lienzo.Seleccionar(null);
            VolcarConfig();
            Replanificar(false);
        }

        /// <summary>
        /// El clic derecho sobre el armado: así no hay que entrar al panel para
        /// cambiar el tipo de una barra.
        /// </summary>
        private void Lienzo_MenuPedido(object sender, Point p)
        {
            // The menu opens only for a selected group.
            if (Lienzo.Seleccionado == null) return;
            var grupo = Lienzo.Seleccionado.Value;
            var controlador = ArmadoMuroConfig.Controlador(grupo);
            // Settings captured when the menu opens. Item handlers write into this object after
            // Registrar has taken its snapshot.
            var acero = Config[controlador];

            var menu = new ContextMenu();
            menu.Items.Add(new MenuItem
            {
                Header = Localization.Lang.Get("Mur_G_" + grupo),
                IsEnabled = false,
                FontWeight = FontWeights.SemiBold
            });
            menu.Items.Add(new Separator());

            var tipoRoot = new MenuItem { Header = Localization.Lang.Get("Mur_MenuDiameter") };
            foreach (var t in _tipos)
            {
                var tipo = t;
                var item = new MenuItem
                {
                    Header = tipo.Nombre,
                    IsCheckable = true,
                    IsChecked = tipo.Nombre == acero.Tipo
                };
                item.Click += (_, __) =>
                {
                    Registrar();
                    acero.Tipo = tipo.Nombre;
                    acero.Diametro = tipo.Diametro;
                    VolcarConfig();
                    Replanificar(false);
                };
                tipoRoot.Items.Add(item);
            }
            menu.Items.Add(tipoRoot);

            // No spacing submenu for DentellonLong, whose label shows a piece count instead of a
            // spacing.
            if (controlador != GrupoMuro.DentellonLong)
            {
                var sepRoot = new MenuItem { Header = Localization.Lang.Get("Mur_MenuSpacing") };
                foreach (var s in Separaciones)
                {
                    var valor = s;
                    var item = new MenuItem
                    {
                        Header = (valor / 10).ToString("0.#", CultureInfo.InvariantCulture) + " cm",
                        IsCheckable = true,
                        IsChecked = Math.Abs(acero.Separacion - valor) < 0.5
                    };
                    item.Click += (_, __) => { Registrar(); acero.Separacion = valor; VolcarConfig(); Replanificar(false); };
                    sepRoot.Items.Add(item);
                }
                menu.Items.Add(sepRoot);
            }

            // Parameters of the plan's handles that belong to this controlling group. "Auto"
            // appears only if at least one of them is fixed, and resets all of them to 0.
            var parametros = _plan.Manijas.Where(m => ArmadoMuroConfig.Controlador(m.Grupo) == controlador)
                .Select(m => m.Parametro).Distinct().ToList();
            if (parametros.Count > 0 && parametros.Any(x => Config.Parametro(x) > 0))
            {
                var auto = new MenuItem { Header = Localization.Lang.Get("Mur_MenuAuto") };
                auto.Click += (_, __) =>
                {
                    Registrar();
                    foreach (var x in parametros) Config.FijarParametro(x, 0);
                    VolcarConfig();
                    Replanificar(false);
                };
                menu.Items.Add(auto);
            }

            menu.Items.Add(new Separator());
            var quitar = new MenuItem { Header = Localization.Lang.Get("Mur_MenuRemove") };
            // Reuses the same toggle as the canvas request.
            quitar.Click += (_, __) => AlternarSeleccionado();
            menu.Items.Add(quitar);

            menu.PlacementTarget = Lienzo;
            // Opens at the mouse pointer over the canvas.
            menu.Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint;
            menu.IsOpen = true;
        }

        #endregion

        #region Guardar

        private ArmadoMuroConfig Cargar()
        {
            try
            {
                // Any failure, missing file or null result returns null, and the constructor falls
                // back to defaults.
                if (!File.Exists(RutaGuardada)) return null;
                var cfg = JsonConvert.DeserializeObject<ArmadoMuroConfig>(File.ReadAllText(RutaGuardada));
                if (cfg == null) return null;
                // Reads every configurable group inside the try, so a failure there also makes the
                // saved file be ignored.
                foreach (var g in ArmadoMuroConfig.Configurables) _ = cfg[g];
                return cfg;
            }
            catch (Exception ex)
            {
                Helpers.Log.Debug($"MuroEspecialWindow.Cargar: {ex.GetType().Name}: {ex.Message}");
                return null;
            }
        }

        private void Guardar()
        {
            try
            {
                // Failures are only logged. The dialog still closes with the settings in memory.
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(RutaGuardada));
                File.WriteAllText(RutaGuardada, JsonConvert.SerializeObject(Config, Formatting.Indented));
            }
            catch (Exception ex) { Helpers.Log.Debug($"MuroEspecialWindow.Guardar: {ex.GetType().Name}: {ex.Message}"); }
        }

        private void BtnRun_Click(object sender, RoutedEventArgs e)
        {
            // At least one configurable group must be active.
            if (!ArmadoMuroConfig.Configurables.Any(g => Config[g].Activo))
            {
                EvvilinDialog.Show(Localization.Lang.Get("Mur_Title"), Localization.Lang.Get("Mur_NothingActive"));
                return;
            }
            // Errors are checked for every wall, not only the shown one. The user can still go
            // ahead after confirming.
            if (_muros.Any(m => RevisionMuro.Revisar(m.Geometria, Config).Any(o => o.Nivel == NivelRevision.Error))
                && !EvvilinDialog.Confirm(Localization.Lang.Get("Mur_Title"),
                        Localization.Lang.Get("Mur_ConfirmErrors"),
                        Localization.Lang.Get("Mur_Run"), Localization.Lang.Get("Typ_Cancel")))
                return;

            // Settings are saved only on accept. Cancel leaves the file as it was.
            Guardar();
            DialogResult = true;
            Close();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
        #endregion
    }
}

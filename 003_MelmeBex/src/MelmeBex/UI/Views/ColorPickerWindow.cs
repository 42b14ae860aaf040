/*
 * Shows a colour dialog whose canvas is filled with clickable hexagons: a honeycomb in which the
 * angle from the centre sets the hue and the distance sets the saturation, plus a nine-step grey
 * strip below it. Clicking a cell, typing in the hex box or pressing "Sin color" each update
 * HexElegido and the preview swatch, and a guard flag stops text set from code from feeding back
 * through TextChanged. The other types are bindable row models for a groups table and a categories
 * table. Each row reads from a shared PerfilColorVistas, writes edits back into it, raises a
 * change for all properties and reports to a callback from its owner, with a flag that says
 * whether other rows are affected. Category rows keep a snapshot of resolved graphics that only
 * Refrescar rebuilds.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using MelmeBex.Localization;
using MelmeBex.Models.ColorVistas;
using ContractDocuments;
using Diagnostics2;

namespace MelmeBex.UI.Views
{
    // La ventana "Paleta de colores": selector hexagonal con una barra de grises debajo.
    public partial class ColorPickerWindow : Window
    {
        /// <summary>Resultado: el color elegido (#AARRGGBB) o "" si se eligió quitar.</summary>
        public string HexElegido { get; private set; } = "";

        public ColorPickerWindow(string titulo, string hexInicial)
        {
            InitializeComponent();
            TxtTitulo.Text = string.IsNullOrWhiteSpace(titulo) ? "Paleta de colores" : titulo;
            // A null starting colour is kept as "", which the dialog treats as no colour, so
            // HexElegido is never null.
            HexElegido = hexInicial ?? "";
            // The palette is drawn once, here; the cells are never rebuilt, and a cell's colour
            // comes back through its Tag when it is clicked.
            DibujarPanal();
            // The guard is raised while the box is filled so that TxtHex_TextChanged ignores this
            // write and does not overwrite HexElegido with a normalised copy.
            _actualizando = true;
            TxtHex.Text = HexElegido;
            _actualizando = false;
            PintarVista(HexElegido);
        }

        // Anillos del panal hexagonal: tono (ángulo) / saturación (distancia al centro).
        private const int Anillos = 7;
        /// <summary>
        /// Circumradius of every hexagon cell; the grid spacing in DibujarPanal is derived from it,
        /// so changing it rescales the whole palette.
        /// </summary>
        private const double Lado = 15.0;
        /// <summary>
        /// True while code writes to TxtHex; TxtHex_TextChanged returns at once when it is set.
        /// </summary>
        private bool _actualizando;

        private void DibujarPanal()
        {
            double ancho = LienzoHex.Width, alto = LienzoHex.Height;
            double cx = ancho / 2.0, cy = alto / 2.0;
            // For hexagons with a vertex at the top, columns are sqrt(3)·Lado apart (about 25.98)
            // and rows 1.5·Lado apart (22.5), so neighbouring cells touch edge to edge.
            double dx = Math.Sqrt(3.0) * Lado, dy = 1.5 * Lado;
            // Radius of full saturation: 7 × 25.98 ≈ 181.87 units from the centre.
            double maximo = Anillos * dx;

            // Axial coordinates (q, r); the loop covers a square of indices, and the test below
            // trims it to a hexagon.
            for (int q = -Anillos; q <= Anillos; q++)
                for (int r = -Anillos; r <= Anillos; r++)
                {
                    // Along with |q| and |r| being at most Anillos, this keeps only cells within
                    // Anillos steps of the centre, giving a hexagonal outline.
                    if (Math.Abs(q + r) > Anillos) continue;
                    // Each row is shifted half a column per r, which makes the honeycomb offset;
                    // for example q = 7, r = 0 lies 181.87 units to the right of the centre.
                    double x = dx * (q + r / 2.0), y = dy * r;          // centro relativo del hex
                    double dist = Math.Sqrt(x * x + y * y);
                    if (dist > maximo) continue;
                    // Atan2 gives the hue from the angle. Because WPF's y axis points down, hue
                    // increases clockwise on screen: 0° (red) to the right, 90° straight down.
                    double tono = Math.Atan2(y, x) * 180.0 / Math.PI;
                    if (tono < 0) tono += 360.0;
                    // Saturation grows linearly from 0 at the centre (white, since value is fixed
                    // at 1) to 1 at the rim; the cell at q = 7, r = 0 comes out pure red,
                    // #FFFF0000.
                    double satur = Math.Min(1.0, dist / maximo);
                    Color color = DesdeHsv(tono, satur, 1.0);
                    LienzoHex.Children.Add(Celda(cx + x, cy + y, color));
                }

            // barra de grises (debajo del panal)
            for (int i = 0; i <= 8; i++)
            {
                // Nine evenly spaced greys from black (i = 0) to white (i = 8); i = 4 gives 127.5,
                // which Math.Round rounds to the even value 128.
                double val = i / 8.0;
                byte g = (byte)Math.Round(val * 255);
                Color color = Color.FromRgb(g, g, g);
                // The strip is centred horizontally on the palette, one column per step, at a
                // fixed offset below the centre that is lower than the lowest honeycomb row
                // (157.5).
                double x = cx + (i - 4) * dx, y = cy + 187.875;
                LienzoHex.Children.Add(Celda(x, y, color));
            }
        }

        private Polygon Celda(double cx, double cy, Color color)
        {
            var puntos = new PointCollection();
            for (int k = 0; k < 6; k++)
            {
                // Vertices at −30°, 30°, 90° and so on put points straight above and below the
                // centre, which matches the row and column spacing used in DibujarPanal.
                double angulo = (Math.PI / 180.0) * (60 * k - 30);          // vértice arriba y abajo
                puntos.Add(new Point(cx + Lado * Math.Cos(angulo), cy + Lado * Math.Sin(angulo)));
            }
            var pincel = new SolidColorBrush(color);
            // A frozen brush cannot be changed afterwards and spends no effort tracking changes;
            // each cell gets its own brush.
            pincel.Freeze();
            var hex = new Polygon
            {
                Points = puntos,
                Fill = pincel,
                Stroke = Brushes.Transparent,
                StrokeThickness = 1,
                Cursor = Cursors.Hand,
                Tag = ComoHex(color),
                ToolTip = ComoHex(color)
            };
            // Hover only swaps the outline; the fill and Tag stay as they are.
            hex.MouseEnter += (_, _) => { hex.Stroke = Brushes.Black; hex.StrokeThickness = 1.5; };
            hex.MouseLeave += (_, _) => { hex.Stroke = Brushes.Transparent; hex.StrokeThickness = 1; };
            hex.MouseLeftButtonDown += Celda_Click;
            return hex;
        }

        private void Celda_Click(object sender, MouseButtonEventArgs e)
        {
            // Only hexagon cells built by Celda have a string Tag; any other sender is ignored.
            if (sender is not Polygon p || p.Tag is not string hex) return;
            HexElegido = hex;
            // The guard stops the programmatic text write from re-entering TxtHex_TextChanged.
            _actualizando = true; TxtHex.Text = hex; _actualizando = false;
            PintarVista(hex);
            // doble clic = elegir y cerrar
            if (e.ClickCount >= 2) Aceptar();
        }

        private void PintarVista(string? hex)
        {
            // Empty or blank input means no colour, shown as a transparent swatch.
            if (string.IsNullOrWhiteSpace(hex)) { Vista.Background = Brushes.Transparent; return; }
            try
            {
                // ColorConverter accepts forms such as "#RRGGBB" and "#AARRGGBB"; text it cannot
                // parse as a colour that raises FormatException leaves the swatch transparent.
                var c = (Color)ColorConverter.ConvertFromString(hex);   // Color.ToString() es "#AARRGGBB"
                var pincel = new SolidColorBrush(c);
                pincel.Freeze();
                Vista.Background = pincel;
            }
            catch (FormatException) { Vista.Background = Brushes.Transparent; }
        }

        private void TxtHex_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_actualizando) return;
            // User input: the text is trimmed and a missing "#" is added, so "ff0000" becomes
            // "#ff0000".
            string hex = (TxtHex.Text ?? "").Trim();
            if (!hex.StartsWith("#")) hex = "#" + hex;
            // Only the lengths of #RRGGBB (7) and #AARRGGBB (9) are taken; while typing, and when
            // the box is cleared ("#" has length 1), HexElegido keeps its last value, so only the
            // "Sin color" button sets it to "".
            if (hex.Length is 7 or 9 && hex.Skip(1).All(Uri.IsHexDigit))
            {
                HexElegido = hex;
                PintarVista(hex);
            }
        }

        private void BtnSinColor_Click(object sender, RoutedEventArgs e)
        {
            // The empty string is the result that tells the caller to remove the colour.
            HexElegido = "";                     // "" = quitar color
            _actualizando = true; TxtHex.Text = ""; _actualizando = false;
            PintarVista("");
        }

        private void BtnAceptar_Click(object sender, RoutedEventArgs e) => Aceptar();
        /// <summary>
        /// Both Aceptar and the double-click path set DialogResult to true before closing; the
        /// close button in the title bar and Cancelar set it to false.
        /// </summary>
        private void Aceptar() { DialogResult = true; Close(); }
        private void BtnCancelar_Click(object sender, RoutedEventArgs e) { DialogResult = false; Close(); }

        /// <summary>
        /// The window has no system title bar, so this border is the only way to drag it.
        /// </summary>
        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws InvalidOperationException unless the left mouse button is down; here
            // it is logged and the drag does not happen.
            try { DragMove(); }
            catch (InvalidOperationException ex) { ErrorLogger.LogException("MelmeBex", "ColorPickerWindow.TitleBar_MouseLeftButtonDown", ex); }
        }

        private static string ComoHex(Color c) =>
            $"#FF{c.R:X2}{c.G:X2}{c.B:X2}";

        /// <summary>HSV (h en 0–360, s/v en 0–1) a un Color.</summary>
        private static Color DesdeHsv(double h, double s, double v)
        {
            // With (almost) no saturation the hue does not matter and the result is a grey of
            // brightness v; this is the white centre cell of the palette.
            if (s <= 0.0001)
            {
                byte gris = (byte)Math.Round(v * 255);
                return Color.FromRgb(gris, gris, gris);
            }
            double t = h / 60.0;
            // The modulo folds h = 360 into sector 0, so 360° gives red just as 0° does.
            int i = ((int)Math.Floor(t)) % 6;
            double f = t - Math.Floor(t);
            // The standard HSV intermediates: p is the lowest channel, and q and u are the falling
            // and rising channels within the sector. For h = 90, s = 0.5, v = 1: t = 1.5, i = 1, f
            // = 0.5, p = 0.5, q = 0.75, u = 0.75, which yields RGB (191, 255, 128).
            double p = v * (1 - s), q = v * (1 - s * f), u = v * (1 - s * (1 - f));
            double rj, gj, bj;
            switch (i)
            {
                case 0: rj = v; gj = u; bj = p; break;
                case 1: rj = q; gj = v; bj = p; break;
                case 2: rj = p; gj = v; bj = u; break;
                case 3: rj = p; gj = q; bj = v; break;
                case 4: rj = u; gj = p; bj = v; break;
                default: rj = v; gj = p; bj = q; break;
            }
            return Color.FromRgb((byte)Math.Round(rj * 255), (byte)Math.Round(gj * 255), (byte)Math.Round(bj * 255));
        }
    }

    /// <summary>Una opción de grupo en la lista desplegable de la fila de categoría.</summary>
    public sealed class OpcionGrupo
    {
        public OpcionGrupo(string id, string nombre) { Id = id; Nombre = nombre; }
        public string Id { get; }
        public string Nombre { get; }
    }

    /// <summary>Una opción genérica de una lista: valor + texto que se muestra.</summary>
    public sealed class OpcionValor
    {
        public OpcionValor(string? valor, string texto) { Valor = valor; Texto = texto; }
        public string? Valor { get; }
        public string Texto { get; }
        /// <summary>
        /// A list without an item template shows an item through ToString, so it displays Texto.
        /// </summary>
        public override string ToString() => Texto;
    }

    /// <summary>Caché de pinceles por color hex, para mostrar las muestras en las listas.</summary>
    internal static class PincelesColorVistas
    {
        /// <summary>
        /// Keys are compared without case, so "#ff0000" and "#FF0000" share a single brush. Entries
        /// are never removed.
        /// </summary>
        private static readonly Dictionary<string, SolidColorBrush> Cache
            = new(StringComparer.OrdinalIgnoreCase);

        public static Brush De(string? hex)
        {
            if (string.IsNullOrEmpty(hex)) return Brushes.Transparent;
            if (Cache.TryGetValue(hex, out var encontrado)) return encontrado;
            // The brush is built from R, G and B only, so any alpha in the text does not reach the
            // swatch.
            var (r, g, b) = ViewColorRules.ParseHexColor(hex);
            var pincel = new SolidColorBrush(Color.FromRgb(r, g, b));
            // Frozen brushes are immutable, so a single cached instance can be shared by every
            // list row.
            pincel.Freeze();
            Cache[hex] = pincel;
            return pincel;
        }
    }

    // Fila de la tabla de Grupos: un grupo = un paño al que se pueden enviar categorías.
    public sealed class CanalGrupo : INotifyPropertyChanged
    {
        /// <summary>
        /// The profile is shared with every other row and is the only store of values; the row
        /// itself holds just Id, Numero and the count.
        /// </summary>
        private readonly PerfilColorVistas _perfil;
        private readonly Action<CanalGrupo, bool> _alCambiar;
        private int _cantidad;

        public event PropertyChangedEventHandler? PropertyChanged;

        internal CanalGrupo(PerfilColorVistas perfil, string id, int numero, Action<CanalGrupo, bool> alCambiar)
        {
            _perfil = perfil;
            Id = id;
            // Formatted with two digits using the invariant culture: 3 becomes "03".
            Numero = numero.ToString("00", CultureInfo.InvariantCulture);
            _alCambiar = alCambiar;
        }

        public string Id { get; }
        /// <summary>
        /// Looked up in the profile on every access rather than cached, so every getter reflects
        /// the profile's current state.
        /// </summary>
        private GrupoColor Grupo => _perfil.Grupo(Id);

        public string Nombre => Lang.Get("CV_Grp_" + Id);
        /// <summary>Número del paño, con dos cifras.</summary>
        public string Numero { get; }
        /// <summary>Cuántas categorías hay en este paño.</summary>
        public int Cantidad { get => _cantidad; set { _cantidad = value; Avisar(nameof(CantidadTexto)); } }
        public string CantidadTexto => string.Format(Lang.Get("CV_CountCats"), _cantidad);
        /// <summary>El color con el que se dibuja este paño.</summary>
        public Brush Pincel => PincelesColorVistas.De(ViewColorRules.ResolveGroupColor(_perfil, Grupo));

        /// <summary>Si tiene un color propio.</summary>
        public bool ColorPropio => Grupo.Color != null;
        /// <summary>El paño de los filtros.</summary>
        public bool EsFiltro => Id == "filtros";

        /// <summary>De 0 a 100 %.</summary>
        public double Intensidad
        {
            get => Grupo.Intensidad;
            // Slider values arrive as doubles and are rounded to whole percent (Math.Round rounds
            // 42.5 to 42), so dragging within the same integer triggers neither a notification nor
            // the callback.
            set => Fijar(Grupo.Intensidad, (int)Math.Round(value), v => Grupo.Intensidad = v);
        }
        public string IntensidadTexto => $"{Grupo.Intensidad} %";

        /// <summary>De 0 a 100 %; un filtro admite además −1 (original).</summary>
        public double Transparencia
        {
            get => Grupo.Transparencia;
            // No range check happens here; the limits come from the slider, whose minimum is
            // TransparenciaMinimo.
            set => Fijar(Grupo.Transparencia, (int)Math.Round(value), v => Grupo.Transparencia = v);
        }
        /// <summary>Límite inferior del deslizador: −1 para un filtro, 0 en los demás.</summary>
        public double TransparenciaMinimo => EsFiltro ? -1 : 0;
        /// <summary>Posición a la que vuelve la doble pulsación sobre el deslizador.</summary>
        public double TransparenciaInicial => GrupoColor.Predeterminado(Id).Transparencia;
        /// <summary>«Original» cuando el valor es negativo.</summary>
        public string TransparenciaTexto => Grupo.Transparencia < 0
            ? Lang.Get("CV_Original")
            : $"{Grupo.Transparencia} %";
        public string GrosorTexto => Grupo.Grosor <= 0 ? Lang.Get("CV_Original")
            : Grupo.Grosor.ToString(CultureInfo.InvariantCulture);

        /// <summary>Muestra esta capa sola; el cambio afecta también a los demás paños.</summary>
        public bool Solo
        {
            get => Grupo.Solo;
            // Solo is the only property that passes true, so the owner can refresh the other group
            // rows through their Refrescar.
            set => Fijar(Grupo.Solo, value, v => Grupo.Solo = v, afectaAOtrosPanos: true);
        }
        /// <summary>Medio tono de esta capa.</summary>
        public bool MedioTono
        {
            get => Grupo.MedioTono;
            set => Fijar(Grupo.MedioTono, value, v => Grupo.MedioTono = v);
        }
        public bool Visible
        {
            get => Grupo.Visible;
            set => Fijar(Grupo.Visible, value, v => Grupo.Visible = v);
        }

        /// <summary>Varía el grosor en <paramref name="paso"/>, sin salirse de la escala útil (1–16).</summary>
        internal void CambiarGrosor(int paso)
        {
            // Un filtro puede llegar a 0.
            int mínimo = EsFiltro ? 0 : 1;
            // Clamps to [mínimo, 16]. Grosor 1 with paso −1 stays at 1 for a normal group, and
            // then Fijar sees no change and does nothing; a filter drops to 0, which GrosorTexto
            // shows as "Original".
            int v = Math.Max(mínimo, Math.Min(16, Grupo.Grosor + paso));
            Fijar(Grupo.Grosor, v, valor => Grupo.Grosor = valor);
        }

        /// <summary>
        /// ColorPropio tests Grupo.Color against null, so passing null makes the group count as
        /// having no colour of its own.
        /// </summary>
        internal void FijarColor(string? hex) => Fijar(Grupo.Color, hex, v => Grupo.Color = v);

        /// <summary>Vuelve a leer el grupo (tras tocar otra fila que arrastra a estas).</summary>
        public void Refrescar() => Avisar(string.Empty);

        /// <param name="afectaAOtrosPanos">Si el cambio afecta también a los demás paños.</param>
        private void Fijar<T>(T actual, T nuevo, Action<T> asignar, bool afectaAOtrosPanos = false)
        {
            // Returning on equal values keeps the owner callback from firing for no-op edits, such
            // as a rounded slider value or a clamped thickness.
            if (EqualityComparer<T>.Default.Equals(actual, nuevo)) return;
            asignar(nuevo);
            // An empty property name tells WPF that every property changed, so derived values such
            // as IntensidadTexto, TransparenciaTexto and Pincel refresh together.
            Avisar(string.Empty);
            // Runs after the new value is stored, so the owner sees the updated profile.
            _alCambiar(this, afectaAOtrosPanos);
        }

        private void Avisar(string propiedad) => PropertyChanged?.Invoke(this, new(propiedad));
    }

    // Fila de la tabla de Categorías.
    public sealed class FilaCategoria : INotifyPropertyChanged
    {
        private readonly PerfilColorVistas _perfil;
        private GraficoCategoria _g;
        private readonly Action<FilaCategoria, bool> _alCambiar;

        public event PropertyChangedEventHandler? PropertyChanged;

        internal FilaCategoria(PerfilColorVistas perfil, InfoCategoria info, IList<OpcionGrupo> grupos,
            IList<string> detalles, Action<FilaCategoria, bool> alCambiar)
        {
            _perfil = perfil;
            Info = info;
            // The lists are stored by reference, so rows built from the same list share it.
            Grupos = grupos;
            Detalles = detalles;
            _alCambiar = alCambiar;
            // Se lee una vez; Refrescar lo vuelve a leer.
            _g = ViewColorRules.BuildCategoryGraphics(perfil, info);
        }

        internal InfoCategoria Info { get; }
        internal GraficoCategoria Grafico => _g;
        /// <summary>
        /// Reading never creates an entry: with no stored setting this is null. The setters instead
        /// go through _perfil.Ajuste(Info.Clave).
        /// </summary>
        internal AjusteCategoria? Ajuste => _perfil.Ajustes.TryGetValue(Info.Clave, out var a) ? a : null;

        public string Nombre => Info.Nombre;
        /// <summary>Las opciones de grupo de la lista desplegable.</summary>
        public IList<OpcionGrupo> Grupos { get; }
        /// <summary>Detalles que admite <em>esta</em> categoría.</summary>
        public IList<string> Detalles { get; }

        /// <summary>Editable salvo en la pestaña de filtros.</summary>
        public bool GrupoEditable => Info.Pestana != PestanaVista.Filtros;

        /// <summary>Si muestra la superficie: solo las de la pestaña Modelo y Filtros.</summary>
        public bool TieneSuperficie => Info.Pestana == PestanaVista.Modelo
            || Info.Pestana == PestanaVista.Filtros;

        /// <summary>Si admite ajustes de corte.</summary>
        public bool Cortable => Info.Cortable && TieneSuperficie;

        /// <summary>Grupo al que se envía esta categoría.</summary>
        public string GrupoId
        {
            // Resolved through the profile on every read, not taken from the _g snapshot.
            get => ViewColorRules.ResolveCategoryGroup(_perfil, Info);
            set
            {
                if (string.IsNullOrEmpty(value) || value == GrupoId) return;
                // Picking the category's base group removes the stored assignment instead of
                // saving a redundant one, so the profile records only real reassignments.
                if (value == Info.GrupoBase) _perfil.Asignaciones.Remove(Info.Clave);
                else _perfil.Asignaciones[Info.Clave] = value;
                // Passes true because moving a category affects other rows, such as the group
                // counts.
                _alCambiar(this, true);
            }
        }

        public Brush GrupoPincel => PincelesColorVistas.De(
            ViewColorRules.ResolveGroupColor(_perfil, _perfil.Grupo(GrupoId)));

        public bool Visible
        {
            get => _g.Visible;
            set
            {
                if (value == _g.Visible) return;
                bool valorGrupo = _perfil.Grupo(GrupoId).Visible;
                // An override is stored only when it differs from the group: with the group
                // visible, setting false stores false, and setting true afterwards stores null, so
                // the category inherits again.
                _perfil.Ajuste(Info.Clave).Visible = value == valorGrupo ? null : value;
                _alCambiar(this, false);
            }
        }

        public bool MedioTono
        {
            get => _g.MedioTono;
            set
            {
                if (value == _g.MedioTono) return;
                _perfil.Ajuste(Info.Clave).MedioTono = value;
                _alCambiar(this, false);
            }
        }

        /// <summary>0 = heredar el del grupo · 1 = vista · 2 = aproximado · 3 = medio · 4 = detallado.</summary>
        public int DetalleIndice
        {
            // With no setting, or no stored level, the index is 0 (inherit). Any stored string not
            // listed, including "Fine", maps to 4.
            get => Ajuste?.NivelDetalle switch
            {
                null => 0,
                "<vista>" => 1,
                "Coarse" => 2,
                "Medium" => 3,
                _ => 4
            };
            set
            {
                // Negative indices are ignored, and any index from 4 up stores "Fine", so setting
                // 7 reads back as 4.
                if (value == DetalleIndice || value < 0) return;
                _perfil.Ajuste(Info.Clave).NivelDetalle = value switch
                {
                    0 => null,
                    1 => "<vista>",
                    2 => "Coarse",
                    3 => "Medium",
                    _ => "Fine"
                };
                _alCambiar(this, false);
            }
        }

        // --- Líneas -------------------------------------------------------------

        public Brush LineaPincel => PincelesColorVistas.De(_g.LineaColor);
        public double LineaAlto => AltoMuestra(_g.LineaGrosor);
        public bool LineaPersonalizada =>
            Ajuste is not null and not { LineaColor: null, LineaGrosor: null, LineaPatron: null };
        public string LineaTexto => Describir(_g.LineaPatron, _g.LineaGrosor, _g.LineaColor, false);

        // --- Superficies -------------------------------------------------------

        /// <summary>Sin relleno y sin recolorear, la muestra queda transparente.</summary>
        public Brush SuperficiePincel => _g.SuperficiePatron == "<ninguno>" && !_g.Recolorear
            ? Brushes.Transparent
            : PincelesColorVistas.De(_g.SuperficieColor);
        public bool SuperficiePersonalizada =>
            Ajuste is not null and not { SuperficieColor: null, SuperficiePatron: null };
        /// <summary>
        /// Passing −1 as the weight leaves the weight part out of the text for fills.
        /// </summary>
        public string SuperficieTexto => Describir(_g.SuperficiePatron, -1, _g.SuperficieColor, true);

        // --- Transparencia y corte ---------------------------------------------

        /// <summary>Una raya cuando no hay valor.</summary>
        public string TransparenciaTexto => _g.Transparencia < 0 ? "—"
            : $"{_g.Transparencia} %";
        public bool TransparenciaPersonalizada => Ajuste?.Transparencia.HasValue == true;

        public Brush CorteLineaPincel => PincelesColorVistas.De(_g.CorteColor);
        public double CorteLineaAlto => AltoMuestra(_g.CorteGrosor);
        public bool CorteLineaPersonalizada =>
            Ajuste is not null and not { CorteColor: null, CorteGrosor: null, CortePatron: null };
        public string CorteLineaTexto => Describir(_g.CortePatron, _g.CorteGrosor, _g.CorteColor, false);

        public Brush CorteRellenoPincel => _g.CorteRelleno == "<ninguno>" && !_g.Recolorear
            ? Brushes.Transparent
            : PincelesColorVistas.De(_g.CorteRellenoColor);
        public bool CorteRellenoPersonalizado =>
            Ajuste is not null and not { CorteRellenoColor: null, CorteRelleno: null };
        /// <summary>
        /// As with surfaces, −1 leaves the weight out of the cut-fill description.
        /// </summary>
        public string CorteRellenoTexto => Describir(_g.CorteRelleno, -1, _g.CorteRellenoColor, true);

        /// <summary>Vuelve a leer el gráfico (tras resetear o editar en lote).</summary>
        public void Refrescar()
        {
            _g = ViewColorRules.BuildCategoryGraphics(_perfil, Info);
            // Raised after the snapshot is replaced, with an empty name, so every binding rereads
            // from the new _g.
            PropertyChanged?.Invoke(this, new(string.Empty));
        }

        private static double AltoMuestra(int grosor) =>
            Math.Max(1, Math.Min(6, grosor <= 0 ? 1 : Math.Ceiling(grosor / 2.0)));

        private static string Describir(string? patron, int grosor, string? color, bool relleno)
        {
            // The two placeholder patterns become localized text that depends on whether this is a
            // fill or a line; any other pattern name is shown as it stands.
            string? primera = patron switch
            {
                "<ninguno>" => Lang.Get(relleno ? "CV_NoFill" : "CV_NoOverride"),
                "<solido>" => Lang.Get(relleno ? "CV_SolidFill" : "CV_SolidLine"),
                _ => patron
            };
            var partes = new List<string?> { primera };
            // Weight is included only when positive, which is why the fill callers pass −1.
            if (grosor > 0) partes.Add($"{Lang.Get("CV_Weight")} {grosor}");
            if (!string.IsNullOrEmpty(color))
                partes.Add("#" + color);
            // For ("<solido>", 3, "FF0000", false) the parts join as the CV_SolidLine text · the
            // CV_Weight text 3 · #FF0000. String.Join writes a null part as an empty string.
            return string.Join(" · ", partes);
        }
    }
}

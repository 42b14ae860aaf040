using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using MelmeBex.Helpers.Encofra;
using MelmeBex.Helpers.EncofraMetal;
using MelmeBex.Localization;
using MelmeBex.Models.EncofraMetal;
using ComboBox = System.Windows.Controls.ComboBox;
using TextBox = System.Windows.Controls.TextBox;

namespace MelmeBex.UI.Views
{
    /// <summary>
    /// Selector y encofrado de un módulo metálico. Selecciona los
    /// elementos de UN módulo —cimientos, columnas, vigas, losas, muros
    /// o escalera—, los agrupa por tipo y encofra con paneles metálicos
    /// los tipos marcados, con las opciones elegidas del sistema y sus
    /// accesorios. «Quitar» retira el encofrado del módulo.
    /// </summary>
    public partial class EncofraMetalModuloView
    {
        private readonly UIApplication _uiApp;
        private readonly Document _doc;
        private readonly ManejadorMetal _manejador;
        private readonly ModuloMetal _modulo;

        /// <summary>
        /// Últimos tipos elegidos por documento y módulo, en memoria de la
        /// sesión: la ventana los retoma al reabrir sobre el mismo documento.
        /// </summary>
        private static readonly ConditionalWeakTable<Document, Dictionary<ModuloMetal, List<Tipo>>> _ultima
            = new ConditionalWeakTable<Document, Dictionary<ModuloMetal, List<Tipo>>>();

        /// <summary>Un tipo de elemento encofrable, agrupado por claves.</summary>
        public sealed class Tipo
        {
            public string Texto { get; set; } = string.Empty;
            /// <summary>
            /// Starts true, so every group Agrupar creates is checked until the user clears its
            /// box; the ListBox template binds this flag both ways.
            /// </summary>
            public bool Marcada { get; set; } = true;
            public List<LinkedElementContext> Elementos { get; } = new List<LinkedElementContext>();
        }

        /// <summary>
        /// The same Tipo instances are bound to the checkboxes and held in _ultima, so toggling a
        /// box also changes what is remembered for the session.
        /// </summary>
        private readonly List<Tipo> _tipos = new List<Tipo>();

        /// <summary>
        /// These four tables are parallel to the items Llenar puts in their combos. Parametros maps
        /// SelectedIndex back through them, and Guardar stores only the index, so reordering an
        /// entry changes both the value sent and the meaning of saved state.
        /// </summary>
        private static readonly (SistemaMetal Sistema, string Clave)[] Sistemas =
        {
            (SistemaMetal.Modular, "EncofraMetal_Sis_Modular"),
            (SistemaMetal.PanelCompleto, "EncofraMetal_Sis_Completo"),
        };

        private static readonly (FamiliaPanel Familia, string Clave)[] Familias =
        {
            (FamiliaPanel.Panelon, "EncofraMetal_Fam_Panelon"),
            (FamiliaPanel.Ligero, "EncofraMetal_Fam_Ligero"),
            (FamiliaPanel.Aluminio, "EncofraMetal_Fam_Aluminio"),
            (FamiliaPanel.Manuportable, "EncofraMetal_Fam_Manuportable"),
        };

        private static readonly (ColorPanel Color, string Clave)[] Colores =
        {
            (ColorPanel.Azul, "EncofraMetal_Col_Azul"),
            (ColorPanel.Rojo, "EncofraMetal_Col_Rojo"),
            (ColorPanel.Amarillo, "EncofraMetal_Col_Amarillo"),
            (ColorPanel.Naranja, "EncofraMetal_Col_Naranja"),
            (ColorPanel.Gris, "EncofraMetal_Col_Gris"),
        };

        private static readonly (string Orientacion, string Clave)[] Orientaciones =
        {
            ("Auto", "EncofraMetal_Ori_Auto"),
            ("DePie", "EncofraMetal_Ori_DePie"),
            ("Tumbados", "EncofraMetal_Ori_Tumbados"),
        };

        public EncofraMetalModuloView(UIApplication uiApp, ManejadorMetal manejador, ModuloMetal modulo)
        {
            _uiApp = uiApp;
            _doc = uiApp?.ActiveUIDocument?.Document;
            _manejador = manejador;
            _modulo = modulo;
            // Must run before any named control is touched below.
            InitializeComponent();

            TxtInsignia.Text = Insignia(modulo);
            TxtTitulo.Text = Lang.Get("EncofraMetal_Mod_" + modulo);
            TxtElementos.Text = Lang.Get("EncofraMetal_Sel_" + modulo);

            Llenar(CmbSistema, Sistemas.Select(s => Lang.Get(s.Clave)));
            Llenar(CmbFamilia, Familias.Select(s => Lang.Get(s.Clave)));
            Llenar(CmbColor, Colores.Select(s => Lang.Get(s.Clave)));
            Llenar(CmbOrientacion, Orientaciones.Select(s => Lang.Get(s.Clave)));
            Llenar(CmbBarra, new[] { "Ø5/8\" (15 mm)", "Ø20 mm (DW20)" });

            // Card visibility is fixed per kind here; Aplicar_Click relies on IsVisible to skip
            // fields on hidden cards.
            MostrarTarjetas();
            // Each checkbox enables or disables the listed fields. A disabled field is also
            // skipped by the positive-value check in Aplicar_Click.
            Bloqueo(ChkAmarres, CmbBarra, TxtSepAmarre, ChkCorreas);
            Bloqueo(ChkYugos, TxtSepYugo);
            Bloqueo(ChkPuntales, TxtSepPuntal, TxtCapacidad, TxtVano);
            Bloqueo(ChkEstacas, TxtSepEstaca, TxtHincado);
            // Con el panel de aluminio no se elige color.
            CmbFamilia.SelectionChanged += (s, e) => CmbColor.IsEnabled =
                Familia() != FamiliaPanel.Aluminio;

            // Restaurar may leave the family index unchanged, and then SelectionChanged never
            // fires, so the colour combo state is set explicitly after restoring.
            Loaded += (s, e) =>
            {
                Restaurar();
                CmbColor.IsEnabled = Familia() != FamiliaPanel.Aluminio;
            };
            // Saving on Unloaded means the values last in the fields are what the next panel for
            // this kind starts with.
            Unloaded += (s, e) => Guardar();
            // Runs before Loaded, so the type list is filled before the saved field values are
            // restored; Restaurar never touches the list.
            TomarPreseleccion();
        }

        private static string Insignia(ModuloMetal m)
        {
            switch (m)
            {
                case ModuloMetal.Zapata: return "Z";
                case ModuloMetal.Columna: return "C";
                case ModuloMetal.Viga: return "V";
                case ModuloMetal.Losa: return "L";
                case ModuloMetal.Muro: return "M";
                case ModuloMetal.Escalera: return "E";
                case ModuloMetal.Rampa: return "R";
                case ModuloMetal.VigaCimentacion: return "VC";
                // Sobrecimiento and any other kind without a case get "S".
                default: return "S";
            }
        }

        /// <summary>Muestra cada tarjeta solo si el módulo la usa.</summary>
        private void MostrarTarjetas()
        {
            // Sobrecimiento falls under estaca, so it shows both the stakes card and the pouring
            // card, like Zapata and VigaCimentacion.
            bool vertical = _modulo == ModuloMetal.Columna || _modulo == ModuloMetal.Muro;
            bool puntal = _modulo == ModuloMetal.Viga || _modulo == ModuloMetal.Losa
                || _modulo == ModuloMetal.Escalera || _modulo == ModuloMetal.Rampa;
            bool estaca = _modulo == ModuloMetal.Zapata || _modulo == ModuloMetal.VigaCimentacion
                || _modulo == ModuloMetal.Sobrecimiento;
            Ver(TarjetaAmarres, _modulo == ModuloMetal.Muro);
            Ver(TarjetaYugos, _modulo == ModuloMetal.Columna);
            Ver(TarjetaAplomado, vertical);
            Ver(TarjetaPuntales, puntal);
            Ver(TarjetaEstacas, estaca);
            Ver(TarjetaEscalera, _modulo == ModuloMetal.Escalera);
            Ver(TarjetaVaciado, vertical || estaca);
            // For Viga the span field is hidden, and through IsVisible it is then left out of
            // validation.
            Ver(LblVano, _modulo != ModuloMetal.Viga);
            Ver(TxtVano, _modulo != ModuloMetal.Viga);
            Ver(ChkFrentes, _modulo == ModuloMetal.Losa);
        }

        private static void Ver(UIElement e, bool visible) =>
            e.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;

        private static void Llenar(ComboBox c, IEnumerable<string> items)
        {
            c.ItemsSource = items.ToList();
            // Index 0 gives every combo a valid choice from the start; the Math.Max guards
            // elsewhere still cover a -1 index.
            c.SelectedIndex = 0;
        }

        /// <summary>Habilita o atenúa unos controles con su casilla.</summary>
        private static void Bloqueo(ToggleButton casilla, params UIElement[] controles)
        {
            void Aplicar()
            {
                // Only an explicit true enables the fields; an indeterminate state disables them
                // like false.
                foreach (var c in controles) c.IsEnabled = casilla.IsChecked == true;
            }
            casilla.Checked += (s, e) => Aplicar();
            casilla.Unchecked += (s, e) => Aplicar();
            // Loaded applies the state once, so the fields match the box even when no Checked or
            // Unchecked event ever fires.
            casilla.Loaded += (s, e) => Aplicar();
        }

        private FamiliaPanel Familia() =>
            Familias[Math.Max(0, CmbFamilia.SelectedIndex)].Familia;

        /// <summary>
        /// Toma al abrir la selección ya hecha en Revit, filtrada a lo que
        /// admite el módulo. Sin selección se retoman los últimos tipos
        /// del módulo en este documento.
        /// </summary>
        private void TomarPreseleccion()
        {
            if (_doc == null) return;
            try
            {
                // A null UI document or selection yields an empty list, which leads to the
                // remembered-types branch.
                var ids = _uiApp.ActiveUIDocument?.Selection?.GetElementIds()
                    ?? new List<ElementId>();
                // Preselected elements are looked up only in the host document; nothing from a
                // linked model is taken here.
                var elementos = ids.Select(id => _doc.GetElement(id))
                    .Where(e => SeleccionMetal.Admite(_modulo, e))
                    .Select(LinkedElementContext.FromHost).ToList();
                if (elementos.Count > 0)
                {
                    Agrupar(elementos);
                }
                else
                {
                    if (_ultima.TryGetValue(_doc, out var docTipos)
                        && docTipos.TryGetValue(_modulo, out var previos))
                    {
                        // Types whose elements have all become invalid are dropped. If every type
                        // is dropped, MostrarTipos shows the empty-list hint.
                        _tipos.AddRange(previos.Select(Vigente)
                            .Where(t => t.Elementos.Count > 0));
                    }
                    MostrarTipos();
                }
            }
            catch (Exception ex)
            {
                // Failures are only logged, so the panel still opens with an empty list.
                Diagnostics2.ErrorLogger.LogException("EncofraMetal", "EncofraMetalModuloView.TomarPreseleccion", ex);
            }
        }

        /// <summary>
        /// Copia de un tipo recordado sin los elementos que ya no son
        /// válidos: «Quitar» y «Colocar» nunca reciben un elemento
        /// inválido de la memoria.
        /// </summary>
        private static Tipo Vigente(Tipo tipo)
        {
            // Texto is copied as is, so the count in the label stays the one from when the type
            // was first grouped.
            var copia = new Tipo { Texto = tipo.Texto, Marcada = tipo.Marcada };
            copia.Elementos.AddRange(tipo.Elementos.Where(c =>
                c.Element != null && c.Element.IsValidObject));
            return copia;
        }

        /// <summary>
        /// Selección en pantalla con el filtro del módulo activo; lo que se
        /// toca en un modelo enlazado se recoge de ese modelo. Los
        /// elementos se agrupan por tipo.
        /// </summary>
        private void Seleccionar_Click(object sender, RoutedEventArgs e)
        {
            var ventana = Window.GetWindow(this);
            try
            {
                // The window is hidden so the user can pick in the model view; finally shows it
                // again after a pick, a cancel or an error.
                ventana?.Hide();
                var refs = _uiApp.ActiveUIDocument.Selection.PickObjects(
                    ObjectType.Element,
                    new SeleccionMetal.Filtro(_doc, _modulo),
                    Lang.Get("EncofraMetal_Sel_" + _modulo));
                // Element picking only returns the link instance itself, so when a link was clicked
                // the elements inside linked models are picked in a second step.
                if (refs != null && refs.Any(r => _doc.GetElement(r.ElementId) is RevitLinkInstance))
                {
                    var linkedRefs = _uiApp.ActiveUIDocument.Selection.PickObjects(
                        ObjectType.LinkedElement,
                        new SeleccionMetal.Filtro(_doc, _modulo),
                        Lang.Get("EncofraMetal_Sel_" + _modulo));
                    refs = refs.Where(r => !(_doc.GetElement(r.ElementId) is RevitLinkInstance))
                        .Concat(linkedRefs ?? new List<Reference>())
                        .ToList();
                }
                var elementos = new List<LinkedElementContext>();
                foreach (var reference in refs ?? new List<Reference>())
                {
                    var host = _doc.GetElement(reference.ElementId);
                    // A reference whose host element is a link instance is resolved inside the
                    // linked document; any other non-null element is taken from the host.
                    LinkedElementContext ctx = host is RevitLinkInstance
                        ? LinkedElementContext.FromLinkedReference(reference, _doc)
                        : host != null ? LinkedElementContext.FromHost(host) : null;
                    // Contexts that could not resolve an element are skipped instead of added with
                    // a null Element.
                    if (ctx?.Element != null) elementos.Add(ctx);
                }
                // An empty pick keeps the current list; anything picked replaces it entirely.
                if (elementos.Count > 0) Agrupar(elementos);
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                // Cancelado por el usuario.
            }
            catch (Exception ex)
            {
                Diagnostics2.Dialogs.Show(ManejadorMetal.Titulo,
                    string.Format(Lang.Get("Encofra_GenericErrorFmt"), ex.Message),
                    Diagnostics2.Dialogs.MessageIcon.Error);
            }
            finally
            {
                ventana?.Show();
            }
        }

        /// <summary>Recoge todos los elementos del módulo activo.</summary>
        private void Todos_Click(object sender, RoutedEventArgs e)
        {
            var elementos = SeleccionMetal.Todos(_doc, _modulo)
                .Select(LinkedElementContext.FromHost).ToList();
            // When nothing is found the warning is shown and the current list is left untouched.
            if (elementos.Count == 0)
                Diagnostics2.Dialogs.Show(ManejadorMetal.Titulo, Lang.Get("EncofraMetal_SinElementos"),
                    Diagnostics2.Dialogs.MessageIcon.Warning);
            else Agrupar(elementos);
        }

        /// <summary>
        /// Quita el encofrado del módulo activo: solo de lo marcado cuando
        /// hay algo marcado.
        /// </summary>
        private void Quitar_Click(object sender, RoutedEventArgs e)
        {
            var marcados = Marcados();
            // With nothing checked, null is passed rather than an empty list.
            _manejador.Quitar(_doc, _modulo, marcados.Count > 0 ? marcados : null);
        }

        private void Tipo_Click(object sender, RoutedEventArgs e) => ActualizarResumen();

        private void Agrupar(List<LinkedElementContext> elementos)
        {
            _tipos.Clear();
            // Grouping first by ClaveAnfitrion and taking the first of each group counts an
            // element only once even if it was gathered twice. The rest are grouped by type name
            // and sorted without regard to case. Example: columns A and B of type "C30" and C of
            // type "C40", with A picked twice, give two rows, "C30" with 2 and "C40" with 1.
            foreach (var grupo in elementos.GroupBy(c => c.ClaveAnfitrion)
                         .Select(x => x.First()).GroupBy(NombreTipo)
                         .OrderBy(x => x.Key, StringComparer.CurrentCultureIgnoreCase))
            {
                // The format gets the type name and the number of elements in the group.
                var tipo = new Tipo
                {
                    Texto = string.Format(CultureInfo.CurrentCulture,
                        Lang.Get("Encofra_Zap_TipoFmt"), grupo.Key, grupo.Count()),
                };
                tipo.Elementos.AddRange(grupo);
                _tipos.Add(tipo);
            }
            MostrarTipos();
        }

        private static string NombreTipo(LinkedElementContext c)
        {
            var e = c.Element;
            string tipo;
            try
            {
                // A family instance is named "Family: Type". Other elements use their type
                // element's name, or the element's own name when the type is not found.
                tipo = e is FamilyInstance fi && fi.Symbol != null
                    ? fi.Symbol.FamilyName + ": " + fi.Symbol.Name
                    : e.Document.GetElement(e.GetTypeId())?.Name ?? e.Name;
            }
            catch (Exception)
            {
                // Any failure while reading the type falls back to the element name, so grouping
                // never stops on one bad element.
                tipo = e.Name;
            }
            // The " *" suffix keeps linked elements in groups separate from host elements of the
            // same type.
            return c.IsLinked ? tipo + " *" : tipo;
        }

        private void MostrarTipos()
        {
            // A List<Tipo> sends no change notice, so the source is cleared and set again to make
            // the ListBox redraw.
            LstTipos.ItemsSource = null;
            LstTipos.ItemsSource = _tipos;
            // Los tipos quedan recordados por documento y módulo para
            // retomarlos al reabrir la ventana.
            if (!_ultima.TryGetValue(_doc, out var docTipos))
            {
                docTipos = new Dictionary<ModuloMetal, List<Tipo>>();
                _ultima.Add(_doc, docTipos);
            }
            // A fresh list is stored, but it holds the same Tipo objects, so later Agrupar calls
            // that clear _tipos do not empty the remembered list.
            docTipos[_modulo] = _tipos.ToList();
            TxtSinSeleccion.Visibility = _tipos.Count == 0
                ? Visibility.Visible : Visibility.Collapsed;
            ActualizarResumen();
        }

        private void ActualizarResumen()
        {
            // Counts checked elements, not types: two checked types of 3 and 2 elements give 5.
            var total = Marcados().Count;
            TxtResumen.Text = total == 0 ? string.Empty
                : string.Format(CultureInfo.CurrentCulture,
                    Lang.Get("EncofraMetal_Seleccionados"), total);
        }

        private List<LinkedElementContext> Marcados() => _tipos.Where(t => t.Marcada)
            .SelectMany(t => t.Elementos).ToList();

        private void Aplicar_Click(object sender, RoutedEventArgs e)
        {
            var contextos = Marcados();
            if (contextos.Count == 0)
            {
                Diagnostics2.Dialogs.Show(ManejadorMetal.Titulo, Lang.Get("EncofraMetal_SinSeleccion"),
                    Diagnostics2.Dialogs.MessageIcon.Warning);
                return;
            }
            // Num gives NaN for empty or unreadable text, and NaN > 0 is false, so blank, zero,
            // negative and unreadable values all stop here. Fields that are disabled or on hidden
            // cards are ignored.
            var vacio = Positivos().FirstOrDefault(
                t => t.IsEnabled && t.IsVisible && !(Num(t.Text) > 0));
            // Temperature is only checked once every positive field passes, and it only has to be
            // a number, so zero and negative values are accepted.
            if (vacio == null && TxtTemperatura.IsVisible && double.IsNaN(Num(TxtTemperatura.Text)))
                vacio = TxtTemperatura;
            if (vacio != null)
            {
                Diagnostics2.Dialogs.Show(ManejadorMetal.Titulo, Lang.Get("Common_CompleteParams"),
                    Diagnostics2.Dialogs.MessageIcon.Warning);
                // Focus goes to the first offending field in Positivos order, or to the
                // temperature field.
                vacio.Focus();
                return;
            }
            // Parametros also reads fields that are hidden or disabled, so their values may be
            // NaN.
            _manejador.Encofrar(OpcionesMetal.Leer(_modulo, Parametros()), contextos);
        }

        /// <summary>Campos de medida que tienen que llevar un valor positivo.</summary>
        private TextBox[] Positivos() => new[]
        {
            TxtSepAmarre, TxtSepYugo, TxtSepPuntal, TxtCapacidad, TxtVano,
            TxtSepEstaca, TxtHincado, TxtVelocidad, TxtDensidad,
        };

        /// <summary>
        /// Claves que lee <c>OpcionesMetal.Leer</c>: las longitudes van en
        /// metros, la capacidad en kN y la barra en milímetros.
        /// </summary>
        private Dictionary<string, object> Parametros() => new Dictionary<string, object>
        {
            ["Sistema"] = Sistemas[Math.Max(0, CmbSistema.SelectedIndex)].Sistema,
            ["Familia"] = Familia(),
            ["Color"] = Colores[Math.Max(0, CmbColor.SelectedIndex)].Color,
            ["ModeladoCompleto"] = ChkModeladoCompleto.IsChecked == true,
            ["Orientacion"] = Orientaciones[Math.Max(0, CmbOrientacion.SelectedIndex)].Orientacion,
            ["Nervios"] = ChkNervios.IsChecked == true,
            ["Uniones"] = ChkUniones.IsChecked == true,
            ["Esquinas"] = ChkEsquinas.IsChecked == true,
            ["Amarres"] = ChkAmarres.IsChecked == true,
            ["DiametroBarraMm"] = CmbBarra.SelectedIndex == 1 ? 20d : 15d,
            ["SeparacionAmarreM"] = Num(TxtSepAmarre.Text),
            ["Correas"] = ChkCorreas.IsChecked == true,
            ["Yugos"] = ChkYugos.IsChecked == true,
            ["SeparacionYugoM"] = Num(TxtSepYugo.Text),
            ["Aplomadores"] = ChkAplomadores.IsChecked == true,
            ["Puntales"] = ChkPuntales.IsChecked == true,
            ["SeparacionPuntalM"] = Num(TxtSepPuntal.Text),
            ["CapacidadPuntalKN"] = Num(TxtCapacidad.Text),
            ["VanoSopandaM"] = Num(TxtVano.Text),
            ["FrentesLosa"] = ChkFrentes.IsChecked == true,
            ["Estacas"] = ChkEstacas.IsChecked == true,
            ["SeparacionEstacaM"] = Num(TxtSepEstaca.Text),
            ["HincadoM"] = Num(TxtHincado.Text),
            ["Tabicas"] = ChkTabicas.IsChecked == true,
            ["Costados"] = ChkCostados.IsChecked == true,
            ["VelocidadMH"] = Num(TxtVelocidad.Text),
            ["TemperaturaC"] = Num(TxtTemperatura.Text),
            ["DensidadKgM3"] = Num(TxtDensidad.Text),
        };

        /// <summary>Número tecleado, con coma o con punto.</summary>
        private static double Num(string texto)
        {
            // Blank text gives NaN, never zero.
            if (string.IsNullOrWhiteSpace(texto)) return double.NaN;
            // Each comma becomes a dot before parsing with the invariant culture: "2,5" gives 2.5,
            // but "1.000,5" turns into "1.000.5", fails, and gives NaN.
            return double.TryParse(texto.Trim().Replace(",", "."),
                NumberStyles.Float, CultureInfo.InvariantCulture, out double v)
                    ? v : double.NaN;
        }

        /// <summary>Campos que se guardan al cerrar y se releen al abrir.</summary>
        private IEnumerable<FrameworkElement> Campos() => new FrameworkElement[]
        {
            ChkModeladoCompleto, CmbSistema, CmbFamilia, CmbColor, CmbOrientacion, CmbBarra,
            ChkNervios, ChkUniones, ChkEsquinas, ChkAmarres, TxtSepAmarre, ChkCorreas,
            ChkYugos, TxtSepYugo, ChkAplomadores, ChkPuntales, TxtSepPuntal, TxtCapacidad,
            TxtVano, ChkFrentes, ChkEstacas, TxtSepEstaca, TxtHincado, ChkTabicas, ChkCostados,
            TxtVelocidad, TxtTemperatura, TxtDensidad,
        };

        /// <summary>
        /// One file per module kind, shared by every document, unlike the type memory in _ultima,
        /// which is kept per document.
        /// </summary>
        private string Archivo => Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.ApplicationData),
            "MelmeBex", "ui_state", $"EncofraMetal_{_modulo}.json");

        /// <summary>Guarda los campos del módulo al cerrar.</summary>
        private void Guardar()
        {
            try
            {
                var foto = new Dictionary<string, string>();
                // Each value is keyed by the control's Name, so renaming a control in the markup
                // loses its saved value.
                foreach (var control in Campos())
                {
                    switch (control)
                    {
                        case TextBox t: foto[t.Name] = t.Text; break;
                        // Combos are saved by index, not by text, so a change of language does not
                        // break restoring.
                        case ComboBox c: foto[c.Name] = c.SelectedIndex.ToString(CultureInfo.InvariantCulture); break;
                        case ToggleButton b:
                            foto[b.Name] = b.IsChecked == true ? "1" : "0"; break;
                    }
                }
                // CreateDirectory creates any missing folders in the path and does nothing when
                // they already exist.
                Directory.CreateDirectory(Path.GetDirectoryName(Archivo));
                File.WriteAllText(Archivo, JsonSerializer.Serialize(foto));
            }
            catch (Exception ex)
            {
                // Save errors are only logged; closing the panel is never blocked.
                Diagnostics2.ErrorLogger.LogException("EncofraMetal", "EncofraMetalModuloView.Guardar", ex);
            }
        }

        private void Restaurar()
        {
            try
            {
                // With no file yet, every field keeps the value set in the constructor or the
                // markup.
                if (!File.Exists(Archivo)) return;
                var foto = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(Archivo));
                if (foto == null) return;
                foreach (var control in Campos())
                {
                    // Keys missing from the file leave their controls untouched, so fields added
                    // later keep their defaults.
                    if (!foto.TryGetValue(control.Name, out string valor)) continue;
                    switch (control)
                    {
                        case TextBox t: t.Text = valor; break;
                        case ComboBox c:
                            // An index outside the combo's current items is ignored, which guards
                            // against a table that has since been shortened.
                            if (int.TryParse(valor, out int i) && i >= 0 && i < c.Items.Count)
                                c.SelectedIndex = i;
                            break;
                        // Any value other than "1" unchecks the box. Setting IsChecked raises
                        // Checked or Unchecked, which re-applies Bloqueo to the linked fields.
                        case ToggleButton b: b.IsChecked = valor == "1"; break;
                    }
                }
            }
            catch (Exception ex)
            {
                Diagnostics2.ErrorLogger.LogException("EncofraMetal", "EncofraMetalModuloView.Restaurar", ex);
            }
        }
    }
}

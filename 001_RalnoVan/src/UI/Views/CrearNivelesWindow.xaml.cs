/*
 * Keeps an observable list of level rows for one discipline and lets the user edit names and
 * elevations, add rows above or below, remove rows and tick the view types to create. The rows
 * come from a proposal built from the model's levels as they were read when the window opened.
 * Every name or elevation edit, every list change and every finished-floor change goes through
 * Refrescar, which recomputes the height column, the status dot and the side preview. Changing the
 * discipline rebuilds all rows from scratch. On Create, the code sorts the rows by elevation,
 * validates them, plans the changes against the ids of existing levels, confirms deletions,
 * applies everything to the model and then closes and shows a summary.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Autodesk.Revit.DB;
using RalnoVan.Helpers;
using RalnoVan.Localization;
using RalnoVan.Helpers.NivelesRejillas;

namespace RalnoVan.UI.Views
{
    /// <summary>Crear, renombrar, reordenar y eliminar los niveles de la disciplina elegida, con las vistas que se quieran por nivel.</summary>
    public partial class CrearNivelesWindow : Window
    {
        /// <summary>Piso terminado por defecto, en metros.</summary>
        private const double PisoTerminadoPorDefecto = 0.05;

        private readonly Document _doc;

        /// <summary>Disciplinas que se pueden elegir en el combo.</summary>
        private readonly List<Disciplina> _disciplinas;

        /// <summary>Los niveles del modelo nada más abrir la ventana — no se rehacen por cada disciplina.</summary>
        private readonly List<NivelDelModelo> _modelo;

        /// <summary>Vistas que se pueden crear para cada nivel.</summary>
        private readonly List<OpcionVista> _vistas;
        /// <summary>
        /// Set last in the constructor, and the selection, finished-floor and refresh handlers
        /// return early until then. Events raised during InitializeComponent or while the lists are
        /// still being built therefore do nothing.
        /// </summary>
        private readonly bool _listo;

        /// <summary>Disciplina que está en la tabla ahora.</summary>
        private Disciplina _actual;

        /// <summary>
        /// Rows shown in Lista, from top to bottom. Each row is subscribed to Fila_PropertyChanged
        /// while it is in the collection, so every path that removes rows must unsubscribe them.
        /// </summary>
        private readonly ObservableCollection<FilaNivel> _filas = new();
        /// <summary>
        /// Ids of the rows loaded as Existente. They are passed to Planificar together with the
        /// final rows.
        /// </summary>
        private readonly List<long> _idsExistentes = new();
        /// <summary>
        /// Holds the latest proposal. The finished-floor handler later reads its Tipo and Origen,
        /// and validation reads its Ajenos.
        /// </summary>
        private PropuestaNiveles _propuesta = new();
        /// <summary>
        /// Finished floor that the current elevations were built with. A later change shifts
        /// derived rows by the difference from this value.
        /// </summary>
        private double _pisoAplicado = PisoTerminadoPorDefecto;

        public CrearNivelesWindow(Document doc)
        {
            _doc = doc;
            InitializeComponent();
            WindowConfigService.Attach(this, "BtnVistas");
            _modelo = NivelesRevit.Leer(doc);

            _disciplinas = DisciplinasNivel.Crear(id => Lang.Get("Disc_" + id + "_Sigla"));
            // Gives _actual a value before any handler can read it. The first Cargar replaces it.
            _actual = _disciplinas[0];

            // The region option has a null Tipo, so Cargar never preselects it and it is never
            // added to opciones.Tipos.
            _vistas = new List<OpcionVista>
            {
                new() { Tipo = VistaNivel.Planta, Nombre = Lang.Get("Niv_VistaPlanta"), Corto = Lang.Get("Niv_VistaPlantaCorto") },
                new() { Tipo = VistaNivel.TechoReflejado, Nombre = Lang.Get("Niv_VistaTecho"), Corto = Lang.Get("Niv_VistaTechoCorto") },
                new() { Tipo = VistaNivel.Estructural, Nombre = Lang.Get("Niv_VistaEstructural"), Corto = Lang.Get("Niv_VistaEstructuralCorto") },
                new() { Tipo = null, Nombre = Lang.Get("Niv_VistaRegion"), Ayuda = Lang.Get("Niv_VistaRegionTip") },
                new() { Tipo = VistaNivel.Area, Nombre = Lang.Get("Niv_VistaArea"), Corto = Lang.Get("Niv_VistaAreaCorto"), Ayuda = Lang.Get("Niv_VistaAreaTip") },
            };
            // Any tick in the popup rewrites the summary on the toggle button.
            foreach (OpcionVista vista in _vistas)
                vista.PropertyChanged += (_, _) => TextoDeVistas();
            ListaVistas.ItemsSource = _vistas;
            // While the popup is open the button ignores clicks. A click that closes the
            // StaysOpen=False popup is then not also taken as a toggle that reopens it through
            // IsChecked.
            PopVistas.Opened += (_, _) => BtnVistas.IsHitTestVisible = false;
            PopVistas.Closed += (_, _) => BtnVistas.IsHitTestVisible = true;

            Lista.ItemsSource = _filas;
            // Every insert, remove, move and clear refreshes the view. During Cargar this fires
            // once per row, and the Refrescar call at the end covers the final state.
            _filas.CollectionChanged += (_, _) => Refrescar();

            // ItemsSource is assigned first so that index 0 exists. Selecting it after _listo is
            // set raises SelectionChanged, which runs the first Cargar.
            _listo = true;
            CmbDisciplina.ItemsSource = _disciplinas.Select(Opcion).ToList();
            CmbDisciplina.SelectedIndex = 0;
        }

        /// <summary>
        /// Picks the chip colours for the combo entry and the rows by discipline Id. An unknown Id
        /// gets null brushes.
        /// </summary>
        private static OpcionDisciplina Opcion(Disciplina d)
        {
            string nombre = Lang.Get("Disc_" + d.Id);
            return d.Id switch
            {
                "ARQ" => new OpcionDisciplina(d, nombre, Solido(10, 132, 255), Brushes.White),
                "EST" => new OpcionDisciplina(d, nombre, Solido(232, 89, 12), Brushes.White),
                "IIEE" => new OpcionDisciplina(d, nombre, Solido(245, 196, 0), Solido(29, 29, 31)),
                "IISS" => new OpcionDisciplina(d, nombre, Solido(30, 158, 72), Brushes.White),
                "IIMM" => new OpcionDisciplina(d, nombre, Solido(159, 68, 211), Brushes.White),
                _ => new OpcionDisciplina(d, nombre, null, null),
            };
        }

        /// <summary>
        /// Frozen so that one read-only brush can be shared by every row.
        /// </summary>
        private static Brush Solido(byte r, byte g, byte b)
        {
            SolidColorBrush pincel = new(System.Windows.Media.Color.FromRgb(r, g, b));
            pincel.Freeze();
            return pincel;
        }

        /// <summary>
        /// The cast relies on the combo holding only the OpcionDisciplina items set in the
        /// constructor.
        /// </summary>
        private OpcionDisciplina OpcionActual => (OpcionDisciplina)CmbDisciplina.SelectedItem;

        private void CmbDisciplina_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_listo && CmbDisciplina.SelectedItem is OpcionDisciplina o) Cargar(o);
        }

        /// <summary>Rehace la tabla con la propuesta de la disciplina elegida.</summary>
        private void Cargar(OpcionDisciplina opcion)
        {
            _actual = opcion.Disciplina;
            // An unreadable finished floor falls back to the default, so a proposal can still be
            // built.
            _pisoAplicado = PisoTerminado() ?? PisoTerminadoPorDefecto;
            _propuesta = DisciplinasNivel.Proponer(_actual, _modelo, _disciplinas, _pisoAplicado);

            // Clear does not report which items it removed. Without this loop the old rows would
            // stay subscribed.
            foreach (FilaNivel fila in _filas)
                fila.PropertyChanged -= Fila_PropertyChanged;
            _filas.Clear();
            _idsExistentes.Clear();

            foreach (FilaPropuesta filaPropuesta in _propuesta.Filas)
            {
                // Derivada is set on every row of a derived proposal. The finished-floor handler
                // later moves only those rows that have no Id.
                FilaNivel fila = new()
                {
                    Id = filaPropuesta.Id,
                    Estado = filaPropuesta.Estado,
                    Derivada = _propuesta.Tipo == OrigenPropuesta.Derivada,
                    Prefijo = filaPropuesta.Prefijo,
                    Nombre = filaPropuesta.Base,
                    NombreOriginal = filaPropuesta.NombreOriginal,
                    CotaOriginal = filaPropuesta.CotaOriginal,
                };
                Vestir(fila, opcion);
                fila.FijarCota(filaPropuesta.Cota);
                Agregar(fila, _filas.Count);
                // Only existing rows with an id are tracked here, so adopted and new rows never
                // enter _idsExistentes.
                if (filaPropuesta.Estado == EstadoNivel.Existente && filaPropuesta.Id.HasValue)
                    _idsExistentes.Add(filaPropuesta.Id.Value);
            }

            // Views are reset to the discipline's defaults on every load, and the option with a
            // null Tipo always ends up unticked.
            foreach (OpcionVista vista in _vistas)
                vista.Seleccionada = vista.Tipo.HasValue && _actual.VistasPorDefecto.Contains(vista.Tipo.Value);

            Refrescar();
        }

        /// <summary>
        /// Copies the discipline's chip look onto a row, and the row keeps it until the table is
        /// rebuilt.
        /// </summary>
        private static void Vestir(FilaNivel fila, OpcionDisciplina opcion)
        {
            fila.Sigla = opcion.Sigla;
            fila.FondoChip = opcion.Fondo;
            fila.TextoChip = opcion.Texto;
        }

        private void Agregar(FilaNivel fila, int indice)
        {
            // Subscribes before inserting, so the row is already wired when CollectionChanged
            // triggers Refrescar.
            fila.PropertyChanged += Fila_PropertyChanged;
            _filas.Insert(indice, fila);
        }

        /// <summary>
        /// An edit clears only that field's error mark, which BtnCrear_Click sets. Other
        /// properties, including the ones Refrescar writes, are ignored, so a refresh does not
        /// retrigger itself.
        /// </summary>
        private void Fila_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (sender is not FilaNivel fila) return;
            if (e.PropertyName == "Nombre")
            {
                fila.ErrorNombre = false;
                Refrescar();
            }
            else if (e.PropertyName == "CotaTexto")
            {
                fila.ErrorCota = false;
                Refrescar();
            }
        }

        /// <summary>Piso terminado escrito por el usuario, entre 0 y 1 m; null si no vale.</summary>
        private double? PisoTerminado() =>
            NumeroTabla.TryLeer(TxtPisoTerminado.Text, out double piso) && piso >= 0d && piso <= 1d
                ? piso
                : (double?)null;

        private void TxtPisoTerminado_TextChanged(object sender, TextChangedEventArgs e)
        {
            // An unreadable entry or one outside 0–1 is ignored, and _pisoAplicado keeps its
            // previous value.
            if (!_listo || PisoTerminado() is not { } piso) return;

            Disciplina? origen = _propuesta.Origen;
            // Applies only to derived proposals. If the offset between this discipline and its
            // origin goes, say, from 0.10 to 0.15, an unsaved derived row at 3.10 moves to 3.15.
            // Rows with an Id and rows whose elevation cannot be read stay unchanged.
            if (_propuesta.Tipo == OrigenPropuesta.Derivada && origen != null)
            {
                double desfaseAntes = _actual.Desfase(_pisoAplicado) - origen.Desfase(_pisoAplicado);
                double desfaseAhora = _actual.Desfase(piso) - origen.Desfase(piso);
                // The tolerance keeps floating-point noise from rewriting the rows.
                if (Math.Abs(desfaseAhora - desfaseAntes) > 1e-9)
                {
                    foreach (FilaNivel fila in _filas.Where(f => f.Derivada && !f.Id.HasValue))
                    {
                        if (fila.Cota is { } cota)
                            fila.FijarCota(cota + desfaseAhora - desfaseAntes);
                    }
                }
            }

            // Stored even when no row moved, so the next change is measured from this value.
            _pisoAplicado = piso;
            Refrescar();
        }

        private void Refrescar()
        {
            if (!_listo) return;

            // Alturas returns one entry per row in display order, and a null entry is shown as a
            // dash. The preview receives only the rows whose elevation can be read.
            List<double?> alturas = TablaNiveles.Alturas(_filas.Select(f => f.Cota).ToList());
            for (int i = 0; i < _filas.Count; i++)
            {
                _filas[i].AlturaTexto = alturas[i] is { } altura ? NumeroTabla.Metros(altura) : "—";
                MarcarEstado(_filas[i]);
            }

            Previa.Mostrar(_filas.Where(f => f.Cota.HasValue).Select(f => (f.NombreCompleto, f.Cota!.Value)));
        }

        private bool EsModificada(FilaNivel f)
        {
            // New rows are never shown as modified. Any other row counts as modified if its full
            // name differs in an ordinal, case-sensitive comparison, if its elevation cannot be
            // read, or if it has moved more than 0.0005. For example, 3.0004 against 3.0 is
            // unchanged, while 3.001 is modified.
            if (f.Estado == EstadoNivel.Nuevo) return false;
            return !string.Equals(f.NombreCompleto, f.NombreOriginal, StringComparison.Ordinal)
                || f.Cota is not { } cota
                || Math.Abs(cota - f.CotaOriginal) > 0.0005;
        }

        private void MarcarEstado(FilaNivel f)
        {
            // The order of the checks matters: new and adopted rows are decided before the
            // modified check, so they never show orange.
            if (f.Estado == EstadoNivel.Nuevo)
            {
                f.EstadoColor = Recurso("MacOSGreen");
                f.EstadoTip = Lang.Get("Niv_EstadoNuevo");
            }
            else if (f.Estado == EstadoNivel.Adoptado)
            {
                f.EstadoColor = Recurso("MacOSBlue");
                f.EstadoTip = string.Format(Lang.Get("Niv_EstadoAdoptado"), OpcionActual.Nombre, f.NombreOriginal);
            }
            else if (EsModificada(f))
            {
                f.EstadoColor = Recurso("MacOSOrange");
                f.EstadoTip = string.Format(Lang.Get("Niv_EstadoModificado"), f.NombreOriginal, NumeroTabla.Cota(f.CotaOriginal));
            }
            else
            {
                f.EstadoColor = Brushes.Transparent;
                f.EstadoTip = Lang.Get("Niv_EstadoExistente");
            }
        }

        /// <summary>
        /// A missing resource falls back to gray instead of leaving the dot without a brush.
        /// </summary>
        private Brush Recurso(string clave) => TryFindResource(clave) as Brush ?? Brushes.Gray;

        private void TextoDeVistas()
        {
            // With nothing ticked, the button shows the no-views text.
            List<string> cortos = _vistas.Where(v => v.Seleccionada).Select(v => v.Corto).ToList();
            TxtVistas.Text = Lang.Get("Niv_Vistas") + ": "
                + (cortos.Count == 0 ? Lang.Get("Niv_SinVistas") : string.Join(", ", cortos));
        }

        /// <summary>Ordena las filas de arriba a abajo por cota; no hace nada mientras alguna cota no se pueda leer.</summary>
        private void Reordenar()
        {
            // Rows stay in place until every elevation can be read.
            if (_filas.Any(f => !f.Cota.HasValue)) return;

            // The sort is stable, so rows with equal elevations keep their current order. Moving
            // rows one at a time keeps the same row objects and their subscriptions.
            List<FilaNivel> ordenadas = _filas.OrderByDescending(f => f.Cota!.Value).ToList();
            for (int i = 0; i < ordenadas.Count; i++)
            {
                int actual = _filas.IndexOf(ordenadas[i]);
                if (actual != i) _filas.Move(actual, i);
            }
        }

        private void Cota_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e) => Reordenar();

        private void Cota_KeyDown(object sender, KeyEventArgs e)
        {
            // Marking the key handled stops Enter from bubbling further up the tree after the
            // sort.
            if (e.Key != Key.Return) return;
            Reordenar();
            e.Handled = true;
        }

        private bool LeerAlturaTipica(out double altura)
        {
            // Tag drives the red border of the CampoConError style. Zero and negative heights are
            // rejected.
            if (NumeroTabla.TryLeer(TxtAlturaTipica.Text, out altura) && altura > 0.0005)
            {
                TxtAlturaTipica.Tag = false;
                return true;
            }

            TxtAlturaTipica.Tag = true;
            EvvilinDialog.Show(Title, Lang.Get("Niv_ErrAlturaTipica"));
            return false;
        }

        private void BtnArriba_Click(object sender, RoutedEventArgs e) => AnadirNivel(true);

        private void BtnAbajo_Click(object sender, RoutedEventArgs e) => AnadirNivel(false);

        private void AnadirNivel(bool arriba)
        {
            // The table is sorted first so the new row is placed against an ordered list.
            if (!LeerAlturaTipica(out double altura)) return;
            Reordenar();

            List<double> cotas = _filas.Select(f => f.Cota).Where(c => c.HasValue).Select(c => c!.Value).ToList();
            // Above uses the level prefix and below uses the basement prefix when choosing the
            // next free name from the names already in the table.
            string prefijo = Lang.Get(arriba ? "Niv_PrefijoNivel" : "Niv_PrefijoSotano");
            FilaNivel fila = new()
            {
                Prefijo = _actual.PrefijoNuevo,
                Nombre = TablaNiveles.NombreSiguiente(_filas.Select(f => f.Nombre), prefijo),
            };
            Vestir(fila, OpcionActual);
            // A new row goes at the highest elevation plus the typical height, or at the lowest
            // minus it, or at 0 when no elevation can be read. For example, with 0, 3 and 6 and a
            // height of 3, above gives 9 and below gives -3.
            fila.FijarCota(cotas.Count == 0 ? 0d : arriba ? cotas.Max() + altura : cotas.Min() - altura);
            // Inserting at the top or the bottom keeps the order right even when Reordenar skips
            // the sort because an elevation is unreadable.
            Agregar(fila, arriba ? 0 : _filas.Count);
            Reordenar();

            // Forces the container for the new row to be generated so that it can be scrolled into
            // view.
            Lista.UpdateLayout();
            (Lista.ItemContainerGenerator.ContainerFromItem(fila) as FrameworkElement)?.BringIntoView();
        }

        private void BtnQuitar_Click(object sender, RoutedEventArgs e)
        {
            // The button's Tag is bound to its row. Removing an existing row leaves its id in
            // _idsExistentes.
            if ((sender as Button)?.Tag is not FilaNivel fila) return;
            fila.PropertyChanged -= Fila_PropertyChanged;
            _filas.Remove(fila);
        }

        private void BtnCerrar_Click(object sender, RoutedEventArgs e) => Close();

        private void BtnCrear_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Reordenar();

                // Sets the red border before the check, so a valid value also clears an earlier
                // mark.
                TxtPisoTerminado.Tag = !PisoTerminado().HasValue;
                if (!PisoTerminado().HasValue)
                {
                    EvvilinDialog.Show(Title, Lang.Get("Niv_ErrPisoTerminado"));
                    return;
                }

                // Problems refer to rows by their index in _filas, which matches because the sort
                // ran before these lists were built. Elevation faults mark the elevation box and
                // every other fault marks the name box. Only the first problem is reported.
                List<ProblemaNivel> problemas = TablaNiveles.Revisar(
                    _filas.Select(f => f.NombreCompleto).ToList(),
                    _filas.Select(f => f.Cota).ToList(),
                    _propuesta.Ajenos);
                foreach (ProblemaNivel problema in problemas)
                {
                    if (problema.Fallo is FalloNivel.CotaInvalida or FalloNivel.CotaRepetida)
                        _filas[problema.Fila].ErrorCota = true;
                    else
                        _filas[problema.Fila].ErrorNombre = true;
                }
                if (problemas.Count > 0)
                {
                    EvvilinDialog.Show(Title, Mensaje(problemas[0]));
                    return;
                }

                List<NivelPlano> plano = _filas.Select(f => new NivelPlano
                {
                    Id = f.Id,
                    Nombre = f.NombreCompleto,
                    Cota = f.Cota!.Value,
                    NombreOriginal = f.NombreOriginal,
                    CotaOriginal = f.CotaOriginal,
                }).ToList();
                CambiosNiveles cambios = TablaNiveles.Planificar(plano, _idsExistentes);

                // Copied to a local so the lambda keeps the discipline that was chosen at this
                // moment.
                Disciplina disciplina = _actual;
                OpcionesVistas opciones = new()
                {
                    CodigoDisciplina = disciplina.CodigoVista,
                    EsDeLaDisciplina = nombre => DisciplinasNivel.Separar(nombre, _disciplinas).Disciplina.Id == disciplina.Id,
                };
                opciones.Tipos.AddRange(_vistas.Where(v => v.Seleccionada && v.Tipo.HasValue).Select(v => v.Tipo!.Value));
                opciones.NivelesExistentes.AddRange(_filas.Where(f => f.Id.HasValue).Select(f => f.Id!.Value));

                // The run stops only when the plan is empty and no view would be created. A run
                // that only creates views still goes ahead.
                if (cambios.Vacio && NivelesRevit.VistasPorCrear(_doc, opciones.NivelesExistentes, opciones.Tipos) == 0)
                {
                    EvvilinDialog.Show(Title, Lang.Get("Niv_SinCambios"));
                    return;
                }

                // Declining stops the whole run and leaves the window open.
                if (cambios.Eliminados.Count > 0 && !ConfirmarBorrado(cambios.Eliminados)) return;

                ResultadoNiveles resultado;
                // The overlay is disposed whether Aplicar returns or throws.
                using (BusyOverlay.Show(Lang.Get("Busy_Working"), ""))
                {
                    resultado = NivelesRevit.Aplicar(_doc, cambios, opciones);
                }

                Close();
                EvvilinDialog.Show(Title, Resumen(resultado));
            }
            catch (Exception ex)
            {
                // On failure the error is logged and shown, and the window stays open with its
                // edits.
                Log.Error("CrearNiveles failed", ex);
                EvvilinDialog.Show("Error", ex.Message);
            }
        }

        private bool ConfirmarBorrado(List<long> ids)
        {
            // Names come from the snapshot taken when the window opened, falling back to the raw
            // id. The element count is summed over the levels, and its paragraph appears only when
            // the count is above zero.
            string nombres = string.Join(", ", ids.Select(id => _modelo.FirstOrDefault(n => n.Id == id)?.Nombre ?? id.ToString()));
            int elementos = ids.Sum(id => NivelesRevit.ElementosEnNivel(_doc, id));

            string texto = string.Format(Lang.Get("Niv_ConfirmarBorrado"), ids.Count, nombres);
            if (elementos > 0)
                texto += "\n\n" + string.Format(Lang.Get("Niv_ConfirmarBorradoElementos"), elementos);

            return EvvilinDialog.Confirm(Title, texto, Lang.Get("Niv_Eliminar"), Lang.Get("Common_Cancel"));
        }

        private string Mensaje(ProblemaNivel p)
        {
            string nombre = _filas[p.Fila].NombreCompleto;
            // The last arm covers CotaRepetida and names both rows through p.Otra.
            return p.Fallo switch
            {
                FalloNivel.NombreVacio => Lang.Get("Niv_ErrNombreVacio"),
                FalloNivel.NombreInvalido => string.Format(Lang.Get("Niv_ErrNombreInvalido"), nombre),
                FalloNivel.NombreRepetido => string.Format(Lang.Get("Niv_ErrNombreRepetido"), nombre),
                FalloNivel.NombreOcupado => string.Format(Lang.Get("Niv_ErrNombreOcupado"), nombre),
                FalloNivel.CotaInvalida => string.Format(Lang.Get("Niv_ErrCota"), nombre),
                _ => string.Format(Lang.Get("Niv_ErrCotaRepetida"), nombre, _filas[p.Otra].NombreCompleto),
            };
        }

        private static string Resumen(ResultadoNiveles r)
        {
            // When nothing was saved, only the not-saved text is shown, with no counts.
            if (!r.Guardado) return Lang.Get("Niv_NoGuardado");

            string texto = string.Format(Lang.Get("Niv_Resultado"), r.Creados, r.Modificados, r.Eliminados);
            if (r.Vistas > 0)
                texto += "\n" + string.Format(Lang.Get("Niv_ResultadoVistas"), r.Vistas);
            // At most six warnings are listed.
            if (r.Avisos.Count > 0)
                texto += "\n\n" + string.Join("\n", r.Avisos.Take(6));
            return texto;
        }
    }
}

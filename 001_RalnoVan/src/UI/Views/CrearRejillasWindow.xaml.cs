/*
 * Edits the structural grid as two ordered lists of axis rows, vertical and horizontal, shows a
 * live preview, and sends the result to the model. Each row holds a label and the spacing to the
 * next row, and each list keeps the position of its first axis, so positions are rebuilt from that
 * origin and the spacings. Every change to a list or row runs Refrescar, which traces both lists
 * and redraws the preview. Apply checks labels, spacings, diameter and extension. It finds model
 * axes the user removed, asks before deleting them, and passes one request to
 * ServicioRejillas.Aplicar.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Autodesk.Revit.DB;
using RalnoVan.Helpers;
using RalnoVan.Helpers.NivelesRejillas;
using RalnoVan.Services;

namespace RalnoVan.UI.Views
{
    public partial class CrearRejillasWindow : System.Windows.Window
    {
        /// <summary>
        /// Preview-only fallbacks when the diameter or extension box cannot be read; Apply rejects
        /// such input instead.
        /// </summary>
        private const double DiametroPorDefecto = 0.8;
        private const double ProlongacionPorDefecto = 1.5;
        /// <summary>
        /// Upper limit for the quantity typed before generating a series.
        /// </summary>
        private const int CantidadMaxima = 200;

        private readonly Document _doc;
        private readonly View _vista;
        private readonly LecturaRejillas _lectura;
        /// <summary>
        /// True when the model already had axes at load time; decides whether Loaded fills the
        /// lists with a default series.
        /// </summary>
        private readonly bool _habiaEjes;
        private readonly System.Collections.ObjectModel.ObservableCollection<FilaEje> _verticales
            = new System.Collections.ObjectModel.ObservableCollection<FilaEje>();
        private readonly System.Collections.ObjectModel.ObservableCollection<FilaEje> _horizontales
            = new System.Collections.ObjectModel.ObservableCollection<FilaEje>();
        /// <summary>
        /// Id to name of every axis read at load; Apply uses it to find axes no longer listed and
        /// to name them in the confirmation.
        /// </summary>
        private readonly Dictionary<long, string> _iniciales = new Dictionary<long, string>();
        /// <summary>
        /// Set as the last step of the constructor, so change events raised while the window is
        /// being built or loaded do not trigger a preview.
        /// </summary>
        private readonly bool _listo;
        /// <summary>
        /// Position of the first vertical and first horizontal axis; changes when the first row is
        /// removed so the remaining axes keep their places.
        /// </summary>
        private double _inicioV;
        private double _inicioH;

        public CrearRejillasWindow(Document doc, View vistaActiva)
        {
            _doc = doc;
            _vista = vistaActiva;
            InitializeComponent();
            Helpers.WindowConfigService.Attach(this);
            _lectura = ServicioRejillas.Leer(doc);
            // Loading runs before the CollectionChanged handlers are attached, so the added rows
            // do not yet trigger MarcarUltimas or a refresh.
            _inicioV = Cargar(_verticales, _lectura.Verticales);
            _inicioH = Cargar(_horizontales, _lectura.Horizontales);
            // Cargar fills _iniciales, so this is only true when at least one model axis was read.
            _habiaEjes = _iniciales.Count > 0;
            if (_lectura.NombresAjenos.Count > 0)
            {
                TxtOtros.Text = string.Format(Localization.Lang.Get("Rej_Otros"), _lectura.NombresAjenos.Count);
                TxtOtros.ToolTip = string.Join(", ", _lectura.NombresAjenos);
                TxtOtros.Visibility = System.Windows.Visibility.Visible;
            }

            ListaV.ItemsSource = _verticales;
            ListaH.ItemsSource = _horizontales;
            // After any add, remove or clear, the last-row flags are recomputed before the preview
            // is redrawn.
            _verticales.CollectionChanged += (_, _) => { MarcarUltimas(_verticales, TxtCadaV); Refrescar(); };
            _horizontales.CollectionChanged += (_, _) => { MarcarUltimas(_horizontales, TxtCadaH); Refrescar(); };
            Loaded += (_, _) =>
            {
                if (!_habiaEjes)
                {
                    // Silent mode reads the Cantidad, Cada and Desde boxes and falls back to 4
                    // from "1" and 3 from "A" when they cannot be read.
                    Generar(_verticales, TxtCantidadV, TxtCadaV, TxtDesdeV, "1", 4, true);
                    Generar(_horizontales, TxtCantidadH, TxtCadaH, TxtDesdeH, "A", 3, true);
                }
                Refrescar();
            };
            _listo = true;
        }

        /// <summary>
        /// Fills a list from model axes in the order given and returns the first axis position as
        /// the origin, or 0 when there are none.
        /// </summary>
        private double Cargar(System.Collections.ObjectModel.ObservableCollection<FilaEje> filas, List<EjeExistente> ejes)
        {
            for (int i = 0; i < ejes.Count; i++)
            {
                var fila = new FilaEje
                {
                    Id = ejes[i].Id,
                    Etiqueta = ejes[i].Nombre,
                    NombreOriginal = ejes[i].Nombre,
                    TieneSiguiente = i < ejes.Count - 1
                };
                // The spacing is the gap to the next axis: positions 0, 5 and 12 give spacings 5
                // and 7, and the last row gets none.
                if (fila.TieneSiguiente) fila.FijarEspaciado(ejes[i + 1].PosicionM - ejes[i].PosicionM);
                fila.PropertyChanged += Fila_PropertyChanged;
                filas.Add(fila);
                _iniciales[ejes[i].Id] = ejes[i].Nombre;
            }
            return ejes.Count > 0 ? ejes[0].PosicionM : 0.0;
        }

        private void Fila_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only the label and the spacing text change the preview; other row properties are
            // ignored.
            if (e.PropertyName is "Etiqueta" or "EspaciadoTexto") Refrescar();
        }

        private void Opcion_Changed(object sender, System.Windows.RoutedEventArgs e)
        {
            if (_listo) Refrescar();
        }

        /// <summary>
        /// Keeps TieneSiguiente true for every row except the last.
        /// </summary>
        private void MarcarUltimas(System.Collections.ObjectModel.ObservableCollection<FilaEje> filas,
            System.Windows.Controls.TextBox cada)
        {
            for (int i = 0; i < filas.Count; i++)
            {
                bool tiene = i < filas.Count - 1;
                // A row that has just gained a successor but has no positive spacing takes the
                // Cada value, or 5.0 when that box cannot be read. Rows that already had a spacing
                // keep it.
                if (tiene && !filas[i].TieneSiguiente && !(filas[i].Espaciado > 0))
                    filas[i].FijarEspaciado(LeerPositivo(cada.Text) ?? 5.0);
                filas[i].TieneSiguiente = tiene;
            }
        }

        /// <summary>
        /// Returns null when any row except the last lacks a spacing of at least 0.001, so a
        /// half-typed value does not move the preview. The last row's spacing is never read.
        /// </summary>
        private List<(string, double)>? Posiciones(System.Collections.ObjectModel.ObservableCollection<FilaEje> filas,
            double inicio)
        {
            var espaciados = new List<double>();
            for (int i = 0; i < filas.Count - 1; i++)
            {
                if (!(filas[i].Espaciado is { } v) || v < 0.001) return null;
                espaciados.Add(v);
            }
            var posiciones = TrazadoRejillas.Posiciones(inicio, espaciados);
            // Pairs each trimmed label with the position at the same index.
            return filas.Select((f, i) => (f.Etiqueta.Trim(), posiciones[i])).ToList();
        }

        private (List<EjeTrazado> V, List<EjeTrazado> H)? Trazar(double prolongacion)
        {
            var ejesV = Posiciones(_verticales, _inicioV);
            var ejesH = Posiciones(_horizontales, _inicioH);
            // If either list is incomplete, nothing is traced, and Refrescar leaves the previous
            // preview in place.
            if (ejesV == null || ejesH == null) return null;
            return TrazadoRejillas.Trazar(ejesV, ejesH, prolongacion, _lectura.LargoVerticales, _lectura.LargoHorizontales);
        }

        private void Refrescar()
        {
            if (!_listo) return;
            // Unreadable diameter or extension text falls back to the defaults here, so the
            // preview keeps drawing while the user types.
            double d = LeerPositivo(TxtDiametro.Text) ?? DiametroPorDefecto;
            double prol = LeerNoNegativo(TxtProlongacion.Text) ?? ProlongacionPorDefecto;
            var trazo = Trazar(prol);
            if (trazo == null) return;
            Previa.Mostrar(trazo.Value.V, trazo.Value.H, d, ChkAmbos.IsChecked == true);
        }

        /// <summary>
        /// A row's remove button counts as vertical only if its row is in the vertical list; every
        /// other sender, including BtnAnadirH and BtnGenerarH, is treated as horizontal.
        /// </summary>
        private bool EsVertical(object sender) => ReferenceEquals(sender, BtnAnadirV) || ReferenceEquals(sender, BtnGenerarV)
            || ((sender as System.Windows.Controls.Button)?.Tag is FilaEje fila && _verticales.Contains(fila));

        /// <summary>
        /// Labels of both lists plus the names of other elements read from the model, so a new
        /// label avoids all of them.
        /// </summary>
        private IEnumerable<string> EtiquetasOcupadas() =>
            _verticales.Concat(_horizontales).Select(f => f.Etiqueta).Concat(_lectura.NombresAjenos);

        private void BtnAnadir_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            bool vertical = EsVertical(sender);
            var filas = vertical ? _verticales : _horizontales;
            var cada = vertical ? TxtCadaV : TxtCadaH;
            var valor = LeerPositivo(cada.Text);
            // The Tag flag is set to true on error and cleared on success.
            cada.Tag = !valor.HasValue;
            if (!valor.HasValue)
            {
                EvvilinDialog.Show(Title, Localization.Lang.Get("Rej_ErrCada"));
                return;
            }
            // The current last row is about to get a successor, so it takes the Cada spacing
            // first. MarcarUltimas then sees a positive spacing and leaves it as it is.
            if (filas.Count > 0) filas[filas.Count - 1].FijarEspaciado(valor.Value);

            var nueva = new FilaEje { Etiqueta = EtiquetasEje.SiguienteLibre(filas.LastOrDefault()?.Etiqueta, EtiquetasOcupadas(), vertical ? "1" : "A") };
            nueva.PropertyChanged += Fila_PropertyChanged;
            filas.Add(nueva);
            var lista = vertical ? ListaV : ListaH;
            // The layout is updated first so the container for the new item exists before it is
            // scrolled into view.
            lista.UpdateLayout();
            (lista.ItemContainerGenerator.ContainerFromItem(nueva) as System.Windows.FrameworkElement)?.BringIntoView();
        }

        private void BtnGenerar_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (EsVertical(sender))
                Generar(_verticales, TxtCantidadV, TxtCadaV, TxtDesdeV, "1", 4, false);
            else
                Generar(_horizontales, TxtCantidadH, TxtCadaH, TxtDesdeH, "A", 3, false);
        }

        /// <summary>
        /// Replaces a list with a series of n labels that starts at desde and uses a fixed spacing.
        /// The origin is kept.
        /// </summary>
        private void Generar(System.Collections.ObjectModel.ObservableCollection<FilaEje> filas,
            System.Windows.Controls.TextBox txtCantidad, System.Windows.Controls.TextBox txtCada,
            System.Windows.Controls.TextBox txtDesde, string desdePorDefecto, int cantidadPorDefecto, bool silencioso)
        {
            bool okCant = int.TryParse(txtCantidad.Text.Trim(),
                System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture,
                out int n) && n >= 1 && n <= CantidadMaxima;
            double? cada = LeerPositivo(txtCada.Text);
            string desde = txtDesde.Text.Trim();
            bool okDesde = NombreRevit.EsValido(desde);

            // When not silent, each bad box is flagged and the first error is shown, leaving the
            // list unchanged. When silent, bad values fall back to the defaults.
            if (!silencioso)
            {
                txtCantidad.Tag = !okCant; txtCada.Tag = !cada.HasValue; txtDesde.Tag = !okDesde;
                if (!okCant) { EvvilinDialog.Show(Title, string.Format(Localization.Lang.Get("Rej_ErrCantidad"), CantidadMaxima)); return; }
                if (!cada.HasValue) { EvvilinDialog.Show(Title, Localization.Lang.Get("Rej_ErrCada")); return; }
                if (!okDesde) { EvvilinDialog.Show(Title, Localization.Lang.Get("Rej_ErrDesde")); return; }
            }
            if (!okCant) n = cantidadPorDefecto;
            if (!okDesde) desde = desdePorDefecto;
            double separacion = cada ?? 5.0;

            // Model Ids are kept by label, matched trimmed and case-insensitively. When the same
            // label appears more than once, the first row wins. Existing axes not in the new
            // series end up among the deletions at Apply.
            var id = filas.Where(f => f.Id.HasValue).GroupBy(f => f.Etiqueta.Trim(), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

            // Handlers are removed before clearing so the old rows stop triggering refreshes.
            // Clear and each Add still raise CollectionChanged.
            foreach (var f in filas) f.PropertyChanged -= Fila_PropertyChanged;
            filas.Clear();
            var etiquetas = EtiquetasEje.Serie(desde, n);
            for (int i = 0; i < etiquetas.Count; i++)
            {
                var fila = new FilaEje { Etiqueta = etiquetas[i] };
                if (id.TryGetValue(etiquetas[i], out var conocida))
                {
                    fila.Id = conocida.Id;
                    fila.NombreOriginal = conocida.NombreOriginal;
                }
                fila.TieneSiguiente = i < etiquetas.Count - 1;
                if (fila.TieneSiguiente) fila.FijarEspaciado(separacion);
                fila.PropertyChanged += Fila_PropertyChanged;
                filas.Add(fila);
            }
        }

        private void BtnQuitar_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if ((sender as System.Windows.Controls.Button)?.Tag is not FilaEje fila) return;
            bool vertical = _verticales.Contains(fila);
            var filas = vertical ? _verticales : _horizontales;
            int i = filas.IndexOf(fila);
            if (i < 0) return;

            // Removing the first row moves the origin by its spacing. With origin 0 and spacings 5
            // and 7, the new origin is 5, so the other axes stay where they were.
            if (i == 0 && filas.Count > 1 && fila.Espaciado is { } sale)
            {
                // El primero define el inicio: su hueco pasa al siguiente.
                if (vertical) _inicioV += sale; else _inicioH += sale;
            }
            else if (i > 0 && fila.TieneSiguiente && filas[i - 1].Espaciado is { } val && fila.Espaciado is { } sig)
            {
                // El hueco que desaparece se suma al anterior.
                filas[i - 1].FijarEspaciado(val + sig);
            }
            fila.PropertyChanged -= Fila_PropertyChanged;
            filas.RemoveAt(i);
        }

        private void BtnCerrar_Click(object sender, System.Windows.RoutedEventArgs e) => Close();

        private void BtnAplicar_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                // Raw labels and spacings go through review. Every problem flags its row for the
                // label or the spacing, and only the first problem is reported.
                var problemas = TablaRejillas.Revisar(
                    _verticales.Select(f => f.Etiqueta).ToList(), _verticales.Select(f => f.Espaciado).ToList(),
                    _horizontales.Select(f => f.Etiqueta).ToList(), _horizontales.Select(f => f.Espaciado).ToList(),
                    _lectura.NombresAjenos);

                foreach (var p in problemas)
                {
                    var fila = (p.EnVerticales ? _verticales : _horizontales)[p.Fila];
                    if (p.Fallo == FalloEje.EspaciadoInvalido) fila.ErrorEspaciado = true; else fila.ErrorEtiqueta = true;
                }
                if (problemas.Count > 0)
                {
                    EvvilinDialog.Show(Title, Mensaje(problemas[0]));
                    return;
                }

                // Unlike the preview, Apply gives no defaults here: an unreadable diameter or
                // extension stops the operation.
                double? d = LeerPositivo(TxtDiametro.Text);
                double? prol = LeerNoNegativo(TxtProlongacion.Text);
                TxtDiametro.Tag = !d.HasValue; TxtProlongacion.Tag = !prol.HasValue;
                if (!d.HasValue) { EvvilinDialog.Show(Title, Localization.Lang.Get("Rej_ErrDiametro")); return; }
                if (!prol.HasValue) { EvvilinDialog.Show(Title, Localization.Lang.Get("Rej_ErrProlongacion")); return; }

                var presentes = new HashSet<long>(_verticales.Concat(_horizontales).Where(f => f.Id.HasValue).Select(f => f.Id!.Value));
                // A model axis counts as removed when no row, vertical or horizontal, still
                // carries its Id.
                var eliminados = _iniciales.Keys.Where(id => !presentes.Contains(id)).ToList();
                // Apply goes ahead when any row is left, or when both lists are empty but there
                // are axes to delete.
                if (_verticales.Count == 0 && _horizontales.Count == 0 && eliminados.Count == 0)
                {
                    EvvilinDialog.Show(Title, Localization.Lang.Get("Rej_SinEjes"));
                    return;
                }

                var trazo = Trazar(prol.Value)!.Value;
                var peticion = new PeticionRejillas
                {
                    DiametroM = d.Value,
                    AmbosExtremos = ChkAmbos.IsChecked == true
                };
                peticion.Verticales.AddRange(Filas(_verticales, trazo.V, t => t.X0));
                peticion.Horizontales.AddRange(Filas(_horizontales, trazo.H, t => t.Y0));
                peticion.TrazosVerticales.AddRange(trazo.V);
                peticion.TrazosHorizontales.AddRange(trazo.H);
                peticion.Eliminados.AddRange(eliminados);

                // The request is built before confirmation; cancelling returns with the model and
                // the window untouched.
                if (eliminados.Count > 0)
                {
                    string cuales = string.Join(", ", eliminados.Select(id => _iniciales[id]));
                    if (!EvvilinDialog.Confirm(Title, string.Format(Localization.Lang.Get("Rej_ConfirmarBorrado"), eliminados.Count, cuales),
                            Localization.Lang.Get("Niv_Eliminar"), Localization.Lang.Get("Common_Cancel")))
                        return;
                }

                ResultadoRejillas resultado;
                // The busy overlay is disposed as soon as Aplicar returns or throws.
                using (BusyOverlay.Show(Localization.Lang.Get("Busy_Working")))
                    resultado = ServicioRejillas.Aplicar(_doc, _vista, _lectura, peticion);

                // The window closes before the summary is shown. On an exception it stays open
                // with the user's edits.
                Close();
                EvvilinDialog.Show(Title, Resumen(resultado));
            }
            catch (Exception ex)
            {
                Log.Error("CrearRejillas failed", ex);
                EvvilinDialog.Show("Error", ex.Message);
            }
        }

        /// <summary>
        /// Maps row i to trace i, taking X0 for vertical axes and Y0 for horizontal ones as the
        /// position sent.
        /// </summary>
        private static IEnumerable<EjeSolicitado> Filas(System.Collections.ObjectModel.ObservableCollection<FilaEje> filas,
            List<EjeTrazado> trazos, Func<EjeTrazado, double> posicion)
        {
            return filas.Select((f, i) => new EjeSolicitado
            {
                Id = f.Id,
                Etiqueta = f.Etiqueta.Trim(),
                NombreOriginal = f.NombreOriginal,
                PosicionM = posicion(trazos[i])
            });
        }

        private string Mensaje(ProblemaEje p)
        {
            var fila = (p.EnVerticales ? _verticales : _horizontales)[p.Fila];
            string nombre = fila.Etiqueta.Trim();
            // Every label failure has its own message; any other failure, such as a bad spacing,
            // gets the spacing message.
            return p.Fallo switch
            {
                FalloEje.EtiquetaVacia => Localization.Lang.Get("Rej_ErrEtiquetaVacia"),
                FalloEje.EtiquetaInvalida => string.Format(Localization.Lang.Get("Rej_ErrEtiquetaInvalida"), nombre),
                FalloEje.EtiquetaRepetida => string.Format(Localization.Lang.Get("Rej_ErrEtiquetaRepetida"), nombre),
                FalloEje.EtiquetaOcupada => string.Format(Localization.Lang.Get("Rej_ErrEtiquetaOcupada"), nombre),
                _ => string.Format(Localization.Lang.Get("Rej_ErrEspaciado"), nombre)
            };
        }

        private static string Resumen(ResultadoRejillas r)
        {
            // When nothing was saved, only that message is shown. Otherwise the message lists the
            // created, modified and deleted counts plus at most six warnings.
            if (!r.Guardado) return Localization.Lang.Get("Rej_NoGuardado");
            string mensaje = string.Format(Localization.Lang.Get("Rej_Resultado"), r.Creados, r.Modificados, r.Eliminados);
            if (r.Avisos.Count > 0) mensaje += "\n\n" + string.Join("\n", r.Avisos.Take(6));
            return mensaje;
        }

        /// <summary>
        /// Values of 1e-6 or less, including zero and negatives, count as unreadable.
        /// </summary>
        private static double? LeerPositivo(string texto) =>
            NumeroTabla.TryLeer(texto, out double v) && v > 1e-6 ? v : (double?)null;

        /// <summary>
        /// Zero is accepted here, so an extension of 0 is valid while a diameter of 0 is not.
        /// </summary>
        private static double? LeerNoNegativo(string texto) =>
            NumeroTabla.TryLeer(texto, out double v) && v >= 0 ? v : (double?)null;
    }
}

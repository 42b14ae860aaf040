/*
 * Holds the state of a live panel for the current selection. An external handler resolves the
 * element and pushes it in through Mostrar, which replaces the element record, the parameter and
 * warning collections and the editable level and grid values in one pass. Setting Ficha
 * re-notifies every derived text property; these format distances and coordinates in metres to
 * three decimals and show a dash when data is missing. Edited level and grid strings are compared
 * ordinally with what the model has written. Load, reclassify, save and auto-detection changes go
 * out through delegates the handler assigns, and a command whose delegate is unassigned does
 * nothing.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using RalnoVan.Localization;
using RalnoVan.Models;

namespace RalnoVan.UI.ViewModels
{
    /// <summary>
    /// ViewModel del panel vivo de Localización y parámetros.
    ///
    /// Muestra la selección actual: nivel con su origen y elevación, distancia a los
    /// ejes, coordenadas, partida, parámetros y avisos; y permite editar el nivel y
    /// el eje que se escriben en el modelo.
    ///
    /// La detección corre en el handler y aquí solo se fijan los campos una vez resueltos.
    /// </summary>
    public sealed class LiveLocationPanelViewModel : BaseViewModel
    {
        // ── Comandos fijados por el handler ───────────────────────────────────
        public System.Action SolicitarCargar { get; set; }
        public System.Action SolicitarReclasificar { get; set; }

        /// <summary>
        /// Confirma el nivel y el eje editados sobre los elementos seleccionados.
        /// </summary>
        public Action<string, string> SolicitarGuardar { get; set; }

        // ── Sección visible ───────────────────────────────────────────────────
        private SeccionParamLoc _seccion = SeccionParamLoc.Ubicacion;
        public SeccionParamLoc Seccion
        {
            get => _seccion;
            set
            {
                // The four section flags and the title are computed from _seccion and have no
                // setters, so they are re-notified here, and only when the section actually
                // changes.
                if (!SetProperty(ref _seccion, value)) return;
                OnPropertyChanged(nameof(EsUbicacion));
                OnPropertyChanged(nameof(EsParametros));
                OnPropertyChanged(nameof(EsPartida));
                OnPropertyChanged(nameof(EsQa));
                OnPropertyChanged(nameof(TituloSeccion));
            }
        }

        public bool EsUbicacion => _seccion == SeccionParamLoc.Ubicacion;
        public bool EsParametros => _seccion == SeccionParamLoc.Parametros;
        public bool EsPartida => _seccion == SeccionParamLoc.Partida;
        public bool EsQa => _seccion == SeccionParamLoc.QA;

        /// <summary>
        /// Any value other than the three named sections, including Ubicacion, gets the location
        /// title.
        /// </summary>
        public string TituloSeccion => _seccion switch
        {
            SeccionParamLoc.Parametros => Lang.Get("ParamLoc_SecParams"),
            SeccionParamLoc.Partida => Lang.Get("ParamLoc_SecPartida"),
            SeccionParamLoc.QA => Lang.Get("ParamLoc_SecQa"),
            _ => Lang.Get("ParamLoc_SecLocation"),
        };

        public RelayCommand IrAUbicacionCommand { get; }
        public RelayCommand IrAParametrosCommand { get; }
        public RelayCommand IrAPartidaCommand { get; }
        public RelayCommand IrAQaCommand { get; }

        // ── Estado ────────────────────────────────────────────────────────────
        private FichaElemento _ficha;
        /// <summary>
        /// Selection count as the handler reports it; Mostrar receives it separately from the
        /// single element record.
        /// </summary>
        private int _seleccionados;

        public ObservableCollection<ParametroFicha> Parametros { get; }
            = new ObservableCollection<ParametroFicha>();

        public ObservableCollection<AvisoQA> Avisos { get; }
            = new ObservableCollection<AvisoQA>();

        public FichaElemento Ficha
        {
            get => _ficha;
            // RefrescarDerivados runs even when SetProperty reports no change, so passing the same
            // record instance again still refreshes every derived text.
            private set { SetProperty(ref _ficha, value); RefrescarDerivados(); }
        }

        public int Seleccionados
        {
            get => _seleccionados;
            // HaySeleccion is computed from this field, so it is re-notified only when the count
            // changes.
            private set { if (SetProperty(ref _seleccionados, value)) OnPropertyChanged(nameof(HaySeleccion)); }
        }

        public bool HaySeleccion => _seleccionados > 0;

        private bool _mostrarInfo;
        public bool MostrarInfo { get => _mostrarInfo; set => SetProperty(ref _mostrarInfo, value); }

        /// <summary>
        /// Explicación breve de cada método de detección.
        /// </summary>
        public string TextoInfo => Lang.Get("ParamLoc_AboutBody");

        // ── Detección automática ─────────────────────────────────────────────
        private bool _automatico = true;

        /// <summary>
        /// Activa o desactiva la detección automática y avisa al handler del cambio.
        /// </summary>
        public bool Automatico
        {
            get => _automatico;
            set
            {
                // An unchanged value returns before the callback, so the handler is told about a
                // toggle only when the state really flips.
                if (!SetProperty(ref _automatico, value)) return;
                OnPropertyChanged(nameof(AutomaticoTexto));
                SolicitarAutomatico?.Invoke(value);
            }
        }

        /// <summary>
        /// Refleja el estado del handler sin reenviarlo.
        /// </summary>
        public void FijarAutomatico(bool valor)
        {
            // Writes the same field as Automatico but never invokes SolicitarAutomatico, so state
            // coming from the handler is not sent back to it.
            if (!SetProperty(ref _automatico, valor)) return;
            OnPropertyChanged(nameof(AutomaticoTexto));
        }

        public string AutomaticoTexto =>
            Lang.Get(_automatico ? "ParamLoc_AutoOn" : "ParamLoc_AutoOff");

        /// <summary>Lo resuelve el handler.</summary>
        public System.Action<bool> SolicitarAutomatico { get; set; }
        /// <summary>
        /// A new RelayCommand is built on every read of this property, whereas the other commands
        /// are built once in the constructor.
        /// </summary>
        public RelayCommand AlternarAutomaticoCommand => new RelayCommand(() => Automatico = !Automatico);

        public RelayCommand AlternarInfoCommand { get; }
        public RelayCommand UsarDetectadoCommand { get; }

        /// <summary>
        /// With a record, the header is the type, followed by the mark after a separator when the
        /// mark is non-empty; for example type "HEA 200" and mark "P-3" give "HEA 200  ·  P-3".
        /// </summary>
        public string Encabezado => _ficha == null
            ? Lang.Get("ParamLoc_NoSelection")
            : string.IsNullOrEmpty(_ficha.Marca) ? _ficha.Tipo : $"{_ficha.Tipo}  ·  {_ficha.Marca}";

        /// <summary>
        /// The Id suffix is added only for a positive element id, so an id of 0 or less shows just
        /// the category.
        /// </summary>
        public string Subtitulo => _ficha == null
            ? string.Empty
            : $"{_ficha.Categoria}" + (_ficha.ElementId > 0 ? $"  ·  Id {_ficha.ElementId}" : string.Empty);

        // ── Nivel ─────────────────────────────────────────────────────────────
        public string NivelOrigenTexto =>
            _ficha?.NivelOrigen switch
            {
                OrigenNivel.Parametro => Lang.Get("ParamLoc_OriginParam"),
                OrigenNivel.Anfitrion => Lang.Get("ParamLoc_OriginHost"),
                OrigenNivel.Elevacion => Lang.Get("ParamLoc_OriginElevation"),
                _ => Lang.Get("ParamLoc_OriginNone"),
            };

        /// <summary>
        /// With no record the lifted comparison is null against Elevacion, which is false, so
        /// nothing is flagged.
        /// </summary>
        public bool NivelPocoFiable => _ficha?.NivelOrigen == OrigenNivel.Elevacion;

        public string EjeDistancia
        {
            get
            {
                // Empty when there is no record or no primary grid name. The secondary part is
                // appended after three spaces only when a secondary name exists; with a point as
                // decimal separator, "A" at 1.5 and "3" at 0.25 give "A: 1.500 m   3: 0.250 m".
                if (_ficha == null || _ficha.Ejes.Primario.Length == 0) return string.Empty;

                var partes = string.Format(CultureInfo.CurrentCulture, "{0}: {1:N3} m",
                    _ficha.Ejes.Primario, _ficha.Ejes.DistanciaPrimario);

                return _ficha.Ejes.Secundario.Length == 0
                    ? partes
                    : partes + "   " + string.Format(CultureInfo.CurrentCulture, "{0}: {1:N3} m",
                        _ficha.Ejes.Secundario, _ficha.Ejes.DistanciaSecundario);
            }
        }

        public string Este => Coordenada(_ficha?.Este);
        public string Norte => Coordenada(_ficha?.Norte);
        public string ElevacionCoord => Coordenada(_ficha?.Elevacion);

        /// <summary>
        /// A dash shows whenever the level name is empty, even if NivelElevacion holds a number.
        /// </summary>
        public string ElevacionNivel => _ficha == null || _ficha.Nivel.Length == 0
            ? "—"
            : string.Format(CultureInfo.CurrentCulture, "{0:N3} m", _ficha.NivelElevacion);

        /// <summary>
        /// A number appears only when the record reports coordinates and the value is non-null. A
        /// missing record reaches here as a null value through the callers' null-conditional
        /// access.
        /// </summary>
        private string Coordenada(double? v) =>
            _ficha?.TieneCoordenadas == true && v.HasValue
                ? string.Format(CultureInfo.CurrentCulture, "{0:N3} m", v.Value)
                : "—";

        // ── Partida ───────────────────────────────────────────────────────────
        public string CodigoPartida => Vacio(_ficha?.CodigoPartida);
        public string DescripcionPartida => Vacio(_ficha?.DescripcionPartida);
        public string UnidadPartida => Vacio(_ficha?.UnidadPartida);
        public string CantidadPartida => Vacio(_ficha?.CantidadPartida);
        public string PrecioPartida => Vacio(_ficha?.PrecioPartida);
        public string FasePartida => Vacio(_ficha?.FasePartida);

        // ── Parámetros ────────────────────────────────────────────────────────
        private bool _hayParamGen = true;

        /// <summary>
        /// Indica si el documento trae <c>ParamGen</c>; si falta, la vista puede avisarlo
        /// mediante <see cref="FaltaParamGen"/>.
        /// </summary>
        public bool HayParamGen
        {
            get => _hayParamGen;
            private set { if (SetProperty(ref _hayParamGen, value)) OnPropertyChanged(nameof(FaltaParamGen)); }
        }

        public bool FaltaParamGen => !_hayParamGen;

        /// <summary>
        /// Null, empty or whitespace-only text becomes a dash, so cost-item fields never render
        /// blank.
        /// </summary>
        private static string Vacio(string s) => string.IsNullOrWhiteSpace(s) ? "—" : s;

        // ── Ubicación editable ────────────────────────────────────────────────
        private string _nivelEditable = string.Empty;
        public string NivelEditable
        {
            get => _nivelEditable;
            set { if (SetProperty(ref _nivelEditable, value)) OnPropertyChanged(nameof(HayCambiosPendientes)); }
        }

        private string _ejeEditable = string.Empty;
        public string EjeEditable
        {
            get => _ejeEditable;
            set { if (SetProperty(ref _ejeEditable, value)) OnPropertyChanged(nameof(HayCambiosPendientes)); }
        }

        /// <summary>
        /// Without a record this is always false. Comparison is ordinal, so a difference in case or
        /// in trailing spaces counts as a change. When nothing is written in the model, Mostrar
        /// proposes the detected value, which makes this true at once so that value can be
        /// confirmed.
        /// </summary>
        public bool HayCambiosPendientes =>
            _ficha != null && (!string.Equals(_nivelEditable, _ficha.NivelEscrito, StringComparison.Ordinal)
                            || !string.Equals(_ejeEditable, _ficha.EjeEscrito, StringComparison.Ordinal));

        // ── Comandos ──────────────────────────────────────────────────────────
        public RelayCommand CargarCommand { get; }
        public RelayCommand ReclasificarCommand { get; }
        public RelayCommand ConfirmarCommand { get; }
        public RelayCommand DescartarCommand { get; }

        public LiveLocationPanelViewModel()
        {
            CargarCommand = new RelayCommand(() => SolicitarCargar?.Invoke());
            ReclasificarCommand = new RelayCommand(() => SolicitarReclasificar?.Invoke());
            // Confirm and Discard are enabled only while there are pending changes, and
            // UsarDetectado only while a record is loaded.
            ConfirmarCommand = new RelayCommand(Confirmar, () => HayCambiosPendientes);
            DescartarCommand = new RelayCommand(Descartar, () => HayCambiosPendientes);
            IrAUbicacionCommand = new RelayCommand(() => Seccion = SeccionParamLoc.Ubicacion);
            IrAParametrosCommand = new RelayCommand(() => Seccion = SeccionParamLoc.Parametros);
            IrAPartidaCommand = new RelayCommand(() => Seccion = SeccionParamLoc.Partida);
            IrAQaCommand = new RelayCommand(() => Seccion = SeccionParamLoc.QA);
            AlternarInfoCommand = new RelayCommand(() => MostrarInfo = !MostrarInfo);
            UsarDetectadoCommand = new RelayCommand(ProponerDetectado, () => Ficha != null);
        }

        /// <summary>
        /// Sends both edited strings unchanged. Pending state stays true until the handler supplies
        /// a new record through Mostrar whose written values match the edits.
        /// </summary>
        private void Confirmar()
        {
            if (_ficha == null) return;
            SolicitarGuardar?.Invoke(_nivelEditable, _ejeEditable);
        }

        /// <summary>
        /// Restores the values already written in the model, which may be empty even when a
        /// detected value exists.
        /// </summary>
        private void Descartar()
        {
            if (_ficha == null) return;
            NivelEditable = _ficha.NivelEscrito;
            EjeEditable = _ficha.EjeEscrito;
        }

        /// <summary>
        /// Overwrites any edits with the detected level and grid label; each setter re-notifies
        /// HayCambiosPendientes.
        /// </summary>
        private void ProponerDetectado()
        {
            if (_ficha == null) return;
            NivelEditable = _ficha.Nivel;
            EjeEditable = _ficha.Ejes.Etiqueta;
        }

        // ── API para el handler ───────────────────────────────────────────────

        public void CargarListas(System.Collections.Generic.IEnumerable<string> niveles,
                                  System.Collections.Generic.IEnumerable<string> ejes)
        {
            // Both lists are cleared and refilled in place, so bindings to these collection
            // instances stay attached; a null argument throws when it is enumerated.
            Niveles.Clear();
            foreach (var n in niveles) Niveles.Add(n);

            Ejes.Clear();
            foreach (var e in ejes) Ejes.Add(e);
        }

        public System.Collections.ObjectModel.ObservableCollection<string> Niveles { get; }
            = new System.Collections.ObjectModel.ObservableCollection<string>();

        public System.Collections.ObjectModel.ObservableCollection<string> Ejes { get; }
            = new System.Collections.ObjectModel.ObservableCollection<string>();

        /// <summary>
        /// Una sola llamada refresca todo: nunca quedan detalle y parámetros desalineados.
        /// <paramref name="hayParamGen"/> indica si el documento trae <c>ParamGen</c>.
        /// </summary>
        public void Mostrar(FichaElemento ficha, int seleccionados,
                            System.Collections.Generic.IEnumerable<AvisoQA> avisosDocumento,
                            bool hayParamGen)
        {
            // Decided against the old record before Ficha is replaced. It needs both records, the
            // same ElementId and unconfirmed edits, because HayCambiosPendientes reads _ficha and
            // would compare with the new record afterwards.
            var mismoElemento = _ficha != null && ficha != null
                && _ficha.ElementId == ficha.ElementId && HayCambiosPendientes;

            // Capturados antes de sustituir la ficha.
            var pendienteEje = _ejeEditable;
            var pendienteNivel = _nivelEditable;

            // Count and ParamGen flag come first, then Ficha, whose setter raises every derived
            // notification before the edit fields are set below.
            Seleccionados = seleccionados;
            HayParamGen = hayParamGen;
            Ficha = ficha;

            // Parameters are rebuilt from the new record; with no record the list stays empty.
            Parametros.Clear();
            if (ficha != null)
                foreach (var p in ficha.Parametros) Parametros.Add(p);

            // Primero los avisos del documento y después los del elemento.
            Avisos.Clear();
            // avisosDocumento is enumerated unconditionally, so it must not be null even when
            // there is no selection.
            foreach (var a in avisosDocumento) Avisos.Add(a);
            if (ficha != null)
                foreach (var a in ficha.Avisos) Avisos.Add(a);

            // Con cambios sin confirmar sobre el mismo elemento se respetan los valores editados;
            // si no, se toma lo escrito en el modelo o, en su falta, lo detectado.
            if (mismoElemento)
            {
                // Edits are kept across a refresh of the same element; HayCambiosPendientes was
                // already re-notified against the new record when Ficha was set.
                NivelEditable = pendienteNivel;
                EjeEditable = pendienteEje;
            }
            else if (ficha != null)
            {
                // A written model value wins, and an empty one falls back to detection; for
                // example written "" and detected "P1" give "P1", which then counts as pending
                // because it differs from the empty written value.
                NivelEditable = ficha.NivelEscrito.Length > 0 ? ficha.NivelEscrito : ficha.Nivel;
                EjeEditable = ficha.EjeEscrito.Length > 0 ? ficha.EjeEscrito : ficha.Ejes.Etiqueta;
            }
            else
            {
                // With no record both fields are cleared, and HayCambiosPendientes stays false
                // because it requires a record.
                NivelEditable = string.Empty;
                EjeEditable = string.Empty;
            }
        }

        /// <summary>
        /// Every computed property that reads _ficha is listed here. A new one left out would keep
        /// showing the previous element after Mostrar.
        /// </summary>
        private void RefrescarDerivados()
        {
            OnPropertyChanged(nameof(Encabezado));
            OnPropertyChanged(nameof(Subtitulo));
            OnPropertyChanged(nameof(NivelOrigenTexto));
            OnPropertyChanged(nameof(NivelPocoFiable));
            OnPropertyChanged(nameof(EjeDistancia));
            OnPropertyChanged(nameof(Este));
            OnPropertyChanged(nameof(Norte));
            OnPropertyChanged(nameof(ElevacionCoord));
            OnPropertyChanged(nameof(ElevacionNivel));
            OnPropertyChanged(nameof(CodigoPartida));
            OnPropertyChanged(nameof(DescripcionPartida));
            OnPropertyChanged(nameof(UnidadPartida));
            OnPropertyChanged(nameof(CantidadPartida));
            OnPropertyChanged(nameof(PrecioPartida));
            OnPropertyChanged(nameof(FasePartida));
            OnPropertyChanged(nameof(HayCambiosPendientes));
        }
    }
}

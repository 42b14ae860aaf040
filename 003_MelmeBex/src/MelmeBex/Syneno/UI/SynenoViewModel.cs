/*
 * Backs the room list of the furnishing window: each FilaAmbiente wraps one RoomRecord with its
 * chosen type, its apply flag and the layout variants computed for it, and SynenoViewModel holds
 * the rows and the totals line. Rows report upward through two callbacks. TipoCambiado fires when
 * the type changes, so variants can be recomputed and handed back through PonerVariantes. Cambiado
 * fires when something counted in the totals changes, and Cargar wires it to re-raise Resumen.
 * Notas and PuntajeTexto are worked out on every read and never stored.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using MelmeBex.Syneno.Motor;
using MelmeBex.Localization;
using Floorplan;

namespace MelmeBex.Syneno.UI
{
    /// <summary>Una fila por espacio del modelo: qué es, si se amuebla y qué distribución usar.</summary>
    public sealed class FilaAmbiente : INotifyPropertyChanged
    {
        /// <summary>
        /// Built once and shared by every row, with one OpcionTipo per TipoAmbiente value in enum
        /// order, so all type dropdowns bind to the same list.
        /// </summary>
        public static IReadOnlyList<OpcionTipo> TodosLosTipos { get; } =
            Enum.GetValues(typeof(TipoAmbiente)).Cast<TipoAmbiente>().Select(t => new OpcionTipo(t)).ToList();

        public FilaAmbiente(RoomRecord ambiente)
        {
            Ambiente = ambiente;
            // Assigned to the field rather than through Tipo, so construction neither forces
            // Aplicar nor fires TipoCambiado before the callbacks are set.
            _tipo = ambiente.TipoDetectado;
            // Un ambiente que ya trae muebles tuyos no se redistribuye sin avisar.
            _aplicar = ambiente.TipoDetectado != TipoAmbiente.SinClasificar &&
                       ambiente.Planta.Contorno.Count >= 3 && MueblesExistentes == 0;
        }

        /// <summary>
        /// Recounted on every read from obstacles flagged Mueble; zero when the room has none.
        /// </summary>
        public int MueblesExistentes => Ambiente.Planta.Obstaculos.Count(o => o.Mueble);

        public RoomRecord Ambiente { get; }
        public IReadOnlyList<OpcionTipo> Tipos => TodosLosTipos;
        public string Nombre => Ambiente.Etiqueta;
        public string Nivel => Ambiente.Nivel;
        public string AreaTexto => $"{Ambiente.Area:0.0} m²";

        public Action<FilaAmbiente> TipoCambiado { get; set; }

        /// <summary>Lo recalcula la ventana: avisa cuando cambia lo aplicable o la variante.</summary>
        public Action Cambiado { get; set; }

        private TipoAmbiente _tipo;
        public TipoAmbiente Tipo
        {
            get => _tipo;
            set
            {
                if (_tipo == value) return;
                _tipo = value;
                // Goes through the property rather than the field, so a type change also fires
                // Cambiado and refreshes the totals; picking SinClasificar turns applying off.
                Aplicar = value != TipoAmbiente.SinClasificar;   // elegir tipo implica amueblar
                OnPropertyChanged();
                // Raised last, after Tipo and Aplicar are already updated, so a handler reading
                // the row sees the new state.
                TipoCambiado?.Invoke(this);
            }
        }

        private LayoutCandidate _seleccionada;
        public LayoutCandidate Seleccionada
        {
            get => _seleccionada;
            set
            {
                // Compared by reference, so an equal but distinct candidate still counts as a new
                // choice.
                if (ReferenceEquals(_seleccionada, value)) return;
                _seleccionada = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(PuntajeTexto));
                OnPropertyChanged(nameof(Notas));
                Cambiado?.Invoke();
            }
        }

        private bool _aplicar;
        public bool Aplicar
        {
            get => _aplicar;
            set
            {
                if (_aplicar == value) return;
                _aplicar = value;
                OnPropertyChanged();
                Cambiado?.Invoke();
            }
        }

        private bool _calculando;
        public bool Calculando
        {
            get => _calculando;
            // No equality check: every assignment re-raises Calculando, Notas and PuntajeTexto.
            set { _calculando = value; OnPropertyChanged(); OnPropertyChanged(nameof(Notas)); OnPropertyChanged(nameof(PuntajeTexto)); }
        }

        private string _estado = "";
        public string Estado
        {
            get => _estado;
            set { _estado = value; OnPropertyChanged(); OnPropertyChanged(nameof(Notas)); }
        }

        public ObservableCollection<LayoutCandidate> Variantes { get; } = new ObservableCollection<LayoutCandidate>();

        /// <summary>
        /// Empty while calculating or with nothing selected, so a stale score never shows beside
        /// the calculating note.
        /// </summary>
        public string PuntajeTexto => Seleccionada != null && !Calculando
            ? string.Format(Lang.Get("Syneno_Puntaje"), Seleccionada.Puntaje.ToString("0"), Seleccionada.Muebles)
            : "";

        public string Notas
        {
            get
            {
                // Checks run in priority order and the first match wins: calculating, a set
                // Estado, the room's own Aviso, no type, no variant, missing pieces, existing
                // furniture.
                if (Calculando) return Lang.Get("Syneno_FilaCalculando");
                if (!string.IsNullOrEmpty(Estado)) return Estado;   // error de cálculo, etc.
                if (!string.IsNullOrEmpty(Ambiente.Aviso)) return Ambiente.Aviso;
                if (Tipo == TipoAmbiente.SinClasificar) return Lang.Get("Syneno_TipoSinClasificar");
                if (Seleccionada == null) return Lang.Get("Syneno_SinDistribucion");
                if (Seleccionada.Faltantes.Count > 0)
                    return string.Format(Lang.Get("Syneno_Faltan"), string.Join(", ", Seleccionada.Faltantes));
                if (MueblesExistentes > 0)
                    return string.Format(Lang.Get("Syneno_YaAmoblado"), MueblesExistentes);
                return "";
            }
        }

        public void PonerVariantes(IReadOnlyList<LayoutCandidate> lista)
        {
            Variantes.Clear();
            foreach (var d in lista) Variantes.Add(d);
            // Clearing the field first makes the setter see a change even when the new first
            // variant is the same object as before, so for a non-empty list its notifications and
            // Cambiado always fire.
            _seleccionada = null;
            Seleccionada = lista.FirstOrDefault();
            Calculando = false;
            // Needed for an empty list: FirstOrDefault gives null, the setter returns early
            // against the already-null field, and the score would otherwise not refresh.
            OnPropertyChanged(nameof(PuntajeTexto));
        }

        public event PropertyChangedEventHandler PropertyChanged;
        void OnPropertyChanged([CallerMemberName] string n = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
    }

    /// <summary>Lista de ambientes para la ventana de Ark-ing.</summary>
    public sealed class SynenoViewModel : INotifyPropertyChanged
    {
        public ObservableCollection<FilaAmbiente> Filas { get; } = new ObservableCollection<FilaAmbiente>();

        public string Resumen
        {
            get
            {
                int conTipo = Filas.Count(f => f.Tipo != TipoAmbiente.SinClasificar);
                // Counts rows set to apply whose variant has at least one piece; a null selection
                // makes the lifted comparison false. With applied variants of 4 and 0 pieces plus
                // one row not applied, this gives 1 and the sum below gives 4.
                int aplicables = Filas.Count(f => f.Aplicar && f.Seleccionada?.Muebles > 0);
                int muebles = Filas.Where(f => f.Aplicar).Sum(f => f.Seleccionada?.Muebles ?? 0);
                return string.Format(Lang.Get("Syneno_Resumen"), conTipo, aplicables, muebles);
            }
        }

        public void Cargar(IEnumerable<FilaAmbiente> filas)
        {
            Filas.Clear();
            // Replaces any Cambiado a row already had, so a row reports only to the view model
            // that loaded it last.
            foreach (var f in filas) { f.Cambiado = () => OnPropertyChanged(nameof(Resumen)); Filas.Add(f); }
            OnPropertyChanged(nameof(Resumen));
        }

        /// <summary>
        /// For changes the rows do not report through Cambiado.
        /// </summary>
        public void Avisar() => OnPropertyChanged(nameof(Resumen));

        public event PropertyChangedEventHandler PropertyChanged;
        void OnPropertyChanged([CallerMemberName] string n = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
    }
}

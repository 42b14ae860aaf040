/*
 * Classification results taken from the Revit model. CategoriaDetectada summarises one category
 * with its element ids. GrupoMetrado holds one group, its measured Totales and the partidas
 * assigned to it, and raises INotifyPropertyChanged so a bound view refreshes. Each setter raises
 * notifications only when the value actually changes, and also announces the properties derived
 * from it. Assigning the main Partida additionally fires PartidaCambio for listeners that track
 * assignments.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Autodesk.Revit.DB;

namespace RalnoVan.Models
{
    // ── CLASIFICACIÓN DE ELEMENTOS ─────────────────────────────────────────────
    // Un grupo = mismo (Categoria + Material + TipoNombre). Es la unidad que se
    // identifica en pantalla y sobre la que se asigna una partida.

    public sealed class CategoriaDetectada
    {
        public BuiltInCategory        Bic              { get; set; }
        public string                 Nombre           { get; set; } = string.Empty;
        public int                    Conteo           { get; set; }
        public bool                   AdmiteParametros { get; set; }
        public List<ElementId>        Elementos        { get; set; } = new List<ElementId>();
    }

    /// <summary>
    /// Magnitudes medidas de unos elementos que comparten un grupo.
    /// </summary>
    public sealed class MagnitudesElemento
    {
        public double Longitud        { get; set; }
        public double Area            { get; set; }
        public double Volumen         { get; set; }
        public double Peso            { get; set; }
        public double Encofrado       { get; set; }
        public double Acero           { get; set; }
        /// <summary>
        /// Defaults to 1, as for a single measured element; GrupoMetrado.Totales starts it at 0
        /// instead.
        /// </summary>
        public int    Conteo          { get; set; } = 1;
    }

    /// <summary>
    /// The group setters compare before assigning, so setting an unchanged value raises no event.
    /// </summary>
    public sealed class GrupoMetrado : INotifyPropertyChanged
    {
        public BuiltInCategory        Bic         { get; set; }
        public string                 Categoria   { get; set; } = string.Empty;   // etiqueta legible, p.ej. "Walls"
        public string                 Material    { get; set; } = string.Empty;
        public string                 TipoNombre  { get; set; } = string.Empty;
        public string                 Nombre      { get; set; } = string.Empty;
        public int                    Conteo      { get; set; }
        /// <summary>
        /// Clave del grupo.
        /// </summary>
        public string                 Clave { get; set; } = string.Empty;
        /// <summary>
        /// Fase de creación del tipo.
        /// </summary>
        public string                 Fase { get; set; } = string.Empty;
        public List<ElementId>        Elementos   { get; set; } = new List<ElementId>();
        /// <summary>
        /// Starts with Conteo 0 rather than the default of 1 in MagnitudesElemento.
        /// </summary>
        public MagnitudesElemento     Totales     { get; set; } = new MagnitudesElemento { Conteo = 0 };

        // Qué magnitud mide la partida, según su unidad.
        public string MagnitudTexto => Partida == null ? string.Empty : UnidadMagnitud.Texto(Partida.Unidad);

        private bool  _incluir = true;
        /// <summary>
        /// Groups start included.
        /// </summary>
        public bool   Incluir { get => _incluir; set { if (_incluir != value) { _incluir = value; Avisar(); } } }

        private Partida          _partida;
        // Avisa de la asignación de partida.
        public event Action<GrupoMetrado> PartidaCambio;

        /// <summary>
        /// Compares by reference, so a different instance with the same code still counts as a
        /// change. Notifications go out for Partida, Unidad, Codigo and MagnitudTexto, in that
        /// order, before PartidaCambio fires.
        /// </summary>
        public Partida           Partida { get => _partida; set { if (!ReferenceEquals(_partida, value)) { _partida = value; Avisar(); Avisar(nameof(Unidad)); Avisar(nameof(Codigo)); Avisar(nameof(MagnitudTexto)); PartidaCambio?.Invoke(this); } } }
        public string            Codigo  => _partida?.Codigo ?? string.Empty;
        public string            Unidad  => _partida?.Unidad ?? string.Empty;

        private double _cantidad;
        /// <summary>
        /// Uses double.Equals, so assigning NaN over NaN counts as unchanged and raises nothing.
        /// </summary>
        public double Cantidad { get => _cantidad; set { if (!_cantidad.Equals(value)) { _cantidad = value; Avisar(); } } }

        private double? _precioUnitario;
        /// <summary>
        /// Precio propio de esta fila.
        /// </summary>
        public double? PrecioUnitario { get => _precioUnitario; set { if (!Nullable.Equals(_precioUnitario, value)) { _precioUnitario = value; Avisar(); } } }

        // ── DESGLOSE. Encofrado y acero del grupo, cada uno en su propia partida.
        private Partida _partidaEncofrado;
        private Partida _partidaAcero;
        /// <summary>
        /// Both setters also announce the derived quantity and label, since
        /// CantidadEncofrado/CantidadAcero and EncofradoAyuda/AceroAyuda are read from these
        /// fields.
        /// </summary>
        public Partida PartidaEncofrado { get => _partidaEncofrado; set { if (!ReferenceEquals(_partidaEncofrado, value)) { _partidaEncofrado = value; Avisar(); Avisar(nameof(CantidadEncofrado)); Avisar(nameof(EncofradoAyuda)); } } }
        public Partida PartidaAcero     { get => _partidaAcero;     set { if (!ReferenceEquals(_partidaAcero, value))     { _partidaAcero = value;     Avisar(); Avisar(nameof(CantidadAcero));     Avisar(nameof(AceroAyuda));     } } }

        /// <summary>
        /// True when either breakdown partida is assigned.
        /// </summary>
        public bool    TieneDesglose    => _partidaEncofrado != null || _partidaAcero != null;

        /// <summary>
        /// Null while no partida is assigned; otherwise the Totales value, e.g. an assigned
        /// formwork partida with Totales.Encofrado 35.2 gives 35.2.
        /// </summary>
        public double? CantidadEncofrado => _partidaEncofrado != null ? Totales.Encofrado : (double?)null;
        public double? CantidadAcero     => _partidaAcero     != null ? Totales.Acero     : (double?)null;

        public string EncofradoAyuda => _partidaEncofrado?.Etiqueta ?? string.Empty;
        public string AceroAyuda     => _partidaAcero?.Etiqueta     ?? string.Empty;

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// CallerMemberName fills in the calling property's name, so a bare Avisar() inside a
        /// setter announces that property.
        /// </summary>
        private void Avisar([System.Runtime.CompilerServices.CallerMemberName] string prop = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(prop));
    }
}

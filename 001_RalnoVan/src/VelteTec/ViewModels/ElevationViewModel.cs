/*
 * Holds the state behind the elevation dialog for a detected group of elements. The constructor
 * stores the document, the two picked points, the service and the scope, wires the create and
 * cancel commands, calls InitializeData and only then clears the loading flag. After that, changes
 * to the elevation data are revalidated, and a manual depth change switches the automatic depth
 * off. The view name joins the main category with a compass direction.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using RalnoVan.VelteTec.Interfaces;
using RalnoVan.VelteTec.ViewModels;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RalnoVan.VelteTec.Models;
using RalnoVan.VelteTec.Services;
using System.Collections.ObjectModel;
using Evvilin.Core.Services.Commands;

namespace RalnoVan.VelteTec.ViewModels
{
    /// <summary>
    /// Opción de nivel de detalle para el desplegable (valor + texto mostrado).
    /// </summary>
    public class OpcionDetalle
    {
        public ViewDetailLevel Valor { get; set; }
        public string Texto { get; set; }
        /// <summary>
        /// ToString returns Texto, so the label still shows in a combo box that sets no
        /// DisplayMemberPath.
        /// </summary>
        public override string ToString() => Texto;
    }

    public partial class ElevationViewModel : INotifyPropertyChanged
    {
        private readonly IElevationService _elevationService;
        private readonly Document _document;
        private readonly Models.AlcanceAlzado _alcance;
        private bool _isLoading;
        private readonly RalnoVan.VelteTec.Logging.ILogger _logger = RalnoVan.VelteTec.Logging.Logger.Instance;
        /// <summary>
        /// True until the constructor ends, so OnDatosCambiados ignores every change made during
        /// setup.
        /// </summary>
        private bool _cargando = true;
        private ElevationData _elevationData = new ElevationData();
        private bool _canCreateElevation = true;
        private string _motivoNoCrear;
        /// <summary>
        /// Revit lengths are in feet; multiplying by this gives metres.
        /// </summary>
        private const double PiesAMetros = 0.3048;

        // Profundidad automática: toma el fondo del alcance.
        private bool _profundidadAutomatica = true;

        private ObservableCollection<string> _availableScales;
        private ObservableCollection<string> _availableTemplates;

        public ElevationData ElevationData
        {
            get => _elevationData;
            // Replacing the whole object revalidates at once; assigning the same instance does
            // nothing because the check compares references.
            set { if (_elevationData != value) { _elevationData = value; OnPropertyChanged(nameof(ElevationData)); ValidateData(); } }
        }

        public bool IsLoading
        {
            get => _isLoading;
            // Loading state feeds CanCreateElevation, so creation stays disabled while IsLoading
            // is true.
            set { if (_isLoading != value) { _isLoading = value; OnPropertyChanged(nameof(IsLoading)); UpdateCanCreateElevation(); } }
        }

        /// <summary>Casilla "Profundidad automática": si está marcada, la profundidad sale sola del alcance.</summary>
        public bool ProfundidadAutomatica
        {
            get => _profundidadAutomatica;
            set
            {
                // Turning the box off keeps the current depth; only turning it on rewrites
                // CropDepth from the scope.
                if (_profundidadAutomatica == value) return;
                _profundidadAutomatica = value;
                OnPropertyChanged(nameof(ProfundidadAutomatica));
                // Al reactivarla, vuelve a la profundidad del alcance ahora mismo.
                if (value) AplicarProfundidadAutomatica();
            }
        }

        public string MotivoNoCrear
        {
            get => _motivoNoCrear;
            set { if (_motivoNoCrear != value) { _motivoNoCrear = value; OnPropertyChanged(nameof(MotivoNoCrear)); } }
        }

        /// <summary>Distancia entre los dos puntos en metros, para mostrarla en la ventana.</summary>
        public string PointDistance
        {
            get
            {
                if (PointA == null || PointB == null) return "-";
                var pies = PointA.DistanceTo(PointB);
                // Example: points 10 ft apart give 10 × 0.3048 = 3.048, shown as "3.05 m".
                return $"{pies * PiesAMetros:F2} m";
            }
        }

        /// <summary>Texto que resume lo detectado: número y categoría dominante.</summary>
        public string Detectado
        {
            get
            {
                // A scope without elements shows the localized SAZ_Nada text instead of a count.
                if (_alcance == null || !_alcance.HayElementos) return Localization.Lang.Get("SAZ_Nada");
                var cat = string.IsNullOrEmpty(_alcance.CategoriaDominante)
                    ? string.Empty
                    : " · " + _alcance.CategoriaDominante;
                // Example: 12 elements with dominant category Walls give "12 · Walls"; with no
                // category just "12".
                return $"{_alcance.Elementos.Count}{cat}";
            }
        }

        /// <summary>Disciplina deducida del entorno del alcance.</summary>
        public string DisciplinaTexto
        {
            get => _alcance == null ? string.Empty : Utilities.Disciplinas.Nombre(_alcance.Disciplina);
        }
        
        public ObservableCollection<string> AvailableScales
        {
            get => _availableScales;
            set { if (_availableScales != value) { _availableScales = value; OnPropertyChanged(nameof(AvailableScales)); } }
        }
        
        public ObservableCollection<string> AvailableTemplates
        {
            get => _availableTemplates;
            set { if (_availableTemplates != value) { _availableTemplates = value; OnPropertyChanged(nameof(AvailableTemplates)); } }
        }
        
        public ObservableCollection<OpcionDetalle> DetailLevels { get; } = new ObservableCollection<OpcionDetalle>();
        
        public bool CanCreateElevation
        {
            get => _canCreateElevation;
            set { if (_canCreateElevation != value) { _canCreateElevation = value; OnPropertyChanged(nameof(CanCreateElevation)); } }
        }
        
        /// <summary>
        /// Stays InvalidElementId until an elevation is created; the elevation dialog passes it on
        /// to its caller.
        /// </summary>
        public ElementId CreatedViewId { get; private set; } = ElementId.InvalidElementId;
        
        public ICommand CreateElevationCommand { get; }
        public ICommand CancelCommand { get; }
        
        public XYZ PointA { get; set; }
        public XYZ PointB { get; set; }
        
        public event EventHandler<CloseWindowEventArgs> CloseWindowRequested;
        
        public ElevationViewModel(
            Document document,
            UIDocument uiDocument,
            XYZ pointA,
            XYZ pointB,
            IElevationService elevationService,
            Models.AlcanceAlzado alcance)
        {
            _document = document ?? throw new ArgumentNullException(nameof(document));
            _elevationService = elevationService ?? throw new ArgumentNullException(nameof(elevationService));
            _alcance = alcance ?? throw new ArgumentNullException(nameof(alcance));

            // Both points are required because PointDistance and the fallback direction in
            // GenerarNombre read them.
            PointA = pointA ?? throw new ArgumentNullException(nameof(pointA));
            PointB = pointB ?? throw new ArgumentNullException(nameof(pointB));
            
            CreateElevationCommand = new RelayCommand(ExecuteCreateElevation, CanExecuteCreateElevation);
            CancelCommand = new RelayCommand(ExecuteCancel);
            
            InitializeData();
            
            // Cleared only after InitializeData, so assignments made there do not count as user
            // edits.
            _cargando = false;
        }

        /// <summary>
        /// True only while AplicarProfundidadAutomatica writes CropDepth, marking that write as not
        /// coming from the user.
        /// </summary>
        private bool _ajustandoAuto = false;

        private void OnDatosCambiados(object sender, PropertyChangedEventArgs e)
        {
            // Once setup is over, a CropDepth change with the box ticked unticks it, unless
            // _ajustandoAuto marks it as the automatic write; without that flag the automatic
            // write would untick its own box.
            if (_cargando) return;

            // Si el usuario toca la profundidad con la casilla automática marcada,
            // asume el control y la casilla se desmarca. La programación no es acción del
            // usuario, por eso se excluye con la bandera de ajuste.
            if (e.PropertyName == nameof(Models.ElevationData.CropDepth) && ProfundidadAutomatica && !_ajustandoAuto)
                ProfundidadAutomatica = false;

            // Every change, including the depth change, then goes on to revalidation.
            ValidateData();
        }

        /// <summary>Profundidad que cubre el alcance: todo lo detectado, con un mínimo visible.</summary>
        private void AplicarProfundidadAutomatica()
        {
            // Example: FondoM 0.013 is below 0.2 and becomes 0.2, while FondoM 1.234 stays and is
            // rounded to 1.23.
            var fondo = _alcance.FondoM;
            if (fondo < 0.2) fondo = 0.2; // mínimo visible en alzados de pocos elementos

            // The finally clears the flag even if setting CropDepth throws, so later manual edits
            // are still recognized.
            _ajustandoAuto = true;
            try { ElevationData.CropDepth = Math.Round(fondo, 2); }
            finally { _ajustandoAuto = false; }
        }
        
        private void GenerarNombre()
        {
            try
            {
                // Orientación: el eje horizontal de la caja (sentido del alzado / norte del grupo).
                var eje = _alcance.EjeZ != null ? -_alcance.EjeZ : (PointB - PointA);
                // Uses the scope's EjeZ negated when present, otherwise the A-to-B vector. Atan2
                // gives -180..180 degrees, which the loops bring into 0..360; for example, an axis
                // of (0,-1) gives -90 and then 270.
                double angulo = Math.Atan2(eje.Y, eje.X) * 180 / Math.PI;
                while (angulo < 0) angulo += 360;
                while (angulo >= 360) angulo -= 360;

                string direccion;
                // Quarters of 90° centred on the axes: over 315 or up to 45 is east, up to 135
                // north, up to 225 west, the rest south. So 270 is south, and exactly 45 counts as
                // east.
                if (angulo <= 45 || angulo > 315) direccion = Localization.Lang.Get("SAZ_Este");
                else if (angulo <= 135) direccion = Localization.Lang.Get("SAZ_Norte");
                else if (angulo <= 225) direccion = Localization.Lang.Get("SAZ_Oeste");
                else direccion = Localization.Lang.Get("SAZ_Sur");

                // Categoría dominante; si no hay, "Alzado" a secas.
                var categoria = string.IsNullOrEmpty(_alcance.CategoriaDominante) ? Localization.Lang.Get("SAZ_Alzado") : _alcance.CategoriaDominante;
                ElevationData.Name = $"{categoria} {direccion}";
            }
            catch (Exception ex)
            {
                _logger.Warning("ElevationViewModel", $"No se pudo generar el nombre: {ex.Message}");
                // Any failure still leaves a usable name, the localized SAZ_Alzado text.
                ElevationData.Name = Localization.Lang.Get("SAZ_Alzado");
            }
        }
        
        private void UpdateCanCreateElevation()
        {
            // A null or empty message from the service means the data is valid; any text blocks
            // creation, and so does loading.
            var validationResult = _elevationService.ValidateElevationData(ElevationData);
            CanCreateElevation = !IsLoading && string.IsNullOrEmpty(validationResult);
        }
        
        private bool CanExecuteCreateElevation(object parameter)
        {
            return CanCreateElevation;
        }
        
        private void ExecuteCancel(object parameter)
        {
            // Cancel leaves the data untouched and only asks the window to close with Success
            // false.
            CloseWindowRequested?.Invoke(this, new CloseWindowEventArgs { Success = false });
        }
        
        public event PropertyChangedEventHandler PropertyChanged;
        
        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}

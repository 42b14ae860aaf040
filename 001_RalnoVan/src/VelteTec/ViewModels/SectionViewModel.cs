/*
 * Backs the section-creation dialog for two picked points. It holds a SectionData, asks the
 * section service to validate it after every change, and turns the answer into a localized reason
 * and the CanCreateSection flag that gates the create command. While MedidasAutomaticas is on,
 * Depth and Height come from the AlcanceAlzado measures, and a manual edit of either switches that
 * mode off. The constructor needs the document, service, scope and both points. It builds the
 * commands, then runs InitializeData with _cargando still set, so change handling stays quiet
 * until construction ends. Closing is signalled through CloseWindowRequested.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Input;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RalnoVan.VelteTec.Interfaces;
using RalnoVan.VelteTec.Logging;
using RalnoVan.VelteTec.Models;
using RalnoVan.VelteTec.Utilities;

namespace RalnoVan.VelteTec.ViewModels
{
    /// <summary>
    /// ViewModel para la ventana de creación de secciones.
    /// </summary>
    public partial class SectionViewModel : INotifyPropertyChanged
    {
        /// <summary>Conversor fijo de pies a metros.
        /// Los puntos internos de Revit siempre están en pies.</summary>
        private const double PiesAMetros = 0.3048;

        private readonly ISectionService _sectionService;
        private readonly Document _document;
        /// <summary>
        /// Scope measured around the picked points; it supplies the depth, height, dominant
        /// category, discipline and optional view axis used below.
        /// </summary>
        private readonly AlcanceAlzado _alcance;
        private readonly ILogger _logger = Logger.Instance;

        // Se desactiva al terminar el constructor.
        private bool _cargando = true;
        private bool _isLoading;
        private bool _medidasAutomaticas = true;
        /// <summary>
        /// True only while AplicarMedidasAutomaticas writes Depth and Height, so those writes are
        /// not mistaken for a manual edit.
        /// </summary>
        private bool _ajustandoAuto;

        /// <summary>
        /// Stays InvalidElementId unless a section gets created.
        /// </summary>
        public ElementId CreatedViewId { get; private set; } = ElementId.InvalidElementId;

        private SectionData _sectionData = new SectionData();
        private string _motivoNoCrear;
        private bool _canCreateSection = true;
        private ObservableCollection<string> _availableScales;
        private ObservableCollection<string> _availableTemplates;

        /// <summary>Niveles de detalle disponibles para la sección que se va a crear.</summary>
        public ObservableCollection<OpcionDetalle> DetailLevels { get; } = new ObservableCollection<OpcionDetalle>();

        /// <summary>
        /// Punto A
        /// </summary>
        public XYZ PointA { get; set; }

        /// <summary>
        /// Punto B
        /// </summary>
        public XYZ PointB { get; set; }

        /// <summary>
        /// Datos de la sección a crear
        /// </summary>
        public SectionData SectionData
        {
            get => _sectionData;
            set
            {
                // Compared by reference, so assigning the same instance raises nothing and skips
                // validation.
                if (_sectionData != value)
                {
                    _sectionData = value;
                    OnPropertyChanged(nameof(SectionData));
                    ValidateData();
                }
            }
        }

        /// <summary>
        /// Indica si está cargando
        /// </summary>
        public bool IsLoading
        {
            get => _isLoading;
            set
            {
                if (_isLoading != value)
                {
                    _isLoading = value;
                    OnPropertyChanged(nameof(IsLoading));
                    // Re-evaluates creation so the command stays disabled for as long as loading
                    // is on.
                    UpdateCanCreate();
                }
            }
        }

        /// <summary>
        /// Si el fondo y el alto vienen del alcance del encuadre
        /// o se fijan a mano.
        /// </summary>
        public bool MedidasAutomaticas
        {
            get => _medidasAutomaticas;
            set
            {
                if (_medidasAutomaticas == value) return;
                _medidasAutomaticas = value;
                OnPropertyChanged(nameof(MedidasAutomaticas));
                // Switching on re-applies the scope measures right away; switching off keeps the
                // current values.
                if (value) AplicarMedidasAutomaticas();
            }
        }

        /// <summary>
        /// Explicación del porqué no se puede crear; vacía si sí se puede.
        /// </summary>
        public string MotivoNoCrear
        {
            get => _motivoNoCrear;
            set { if (_motivoNoCrear != value) { _motivoNoCrear = value; OnPropertyChanged(nameof(MotivoNoCrear)); } }
        }

        /// <summary>
        /// Escalas disponibles
        /// </summary>
        public ObservableCollection<string> AvailableScales
        {
            get => _availableScales;
            set { if (_availableScales != value) { _availableScales = value; OnPropertyChanged(nameof(AvailableScales)); } }
        }

        /// <summary>
        /// Plantillas de vista disponibles
        /// </summary>
        public ObservableCollection<string> AvailableTemplates
        {
            get => _availableTemplates;
            set { if (_availableTemplates != value) { _availableTemplates = value; OnPropertyChanged(nameof(AvailableTemplates)); } }
        }

        /// <summary>
        /// Indica si puede crear la sección
        /// </summary>
        public bool CanCreateSection
        {
            get => _canCreateSection;
            set
            {
                if (_canCreateSection != value)
                {
                    _canCreateSection = value;
                    OnPropertyChanged(nameof(CanCreateSection));
                }
            }
        }

        /// <summary>
        /// Distancia entre los puntos A y B
        /// </summary>
        public string PointDistance => PointA != null && PointB != null
            ? $"{PointA.DistanceTo(PointB) * PiesAMetros:F2} m"
            : "-";

        /// <summary>
        /// Lo que recoge el alcance, para que la sección no se mida "a ojo".
        /// </summary>
        public string Detectado => _alcance != null && _alcance.HayElementos
            ? _alcance.Elementos.Count + (string.IsNullOrEmpty(_alcance.CategoriaDominante) ? string.Empty : " · " + _alcance.CategoriaDominante)
            : Localization.Lang.Get("SAZ_Nada");

        /// <summary>Nombre de la disciplina del alcance.</summary>
        public string DisciplinaTexto => _alcance == null ? string.Empty : Disciplinas.Nombre(_alcance.Disciplina);

        /// <summary>
        /// Comando para crear la sección
        /// </summary>
        public ICommand CreateSectionCommand { get; }

        /// <summary>
        /// Comando para cancelar
        /// </summary>
        public ICommand CancelCommand { get; }

        /// <summary>
        /// Evento para solicitar el cierre de la ventana
        /// </summary>
        public event EventHandler<CloseWindowEventArgs> CloseWindowRequested;

        /// <summary>
        /// Constructor
        /// </summary>
        public SectionViewModel(Document document, UIDocument uiDocument, XYZ pointA, XYZ pointB, ISectionService sectionService, AlcanceAlzado alcance)
        {
            _document = document ?? throw new ArgumentNullException(nameof(document));
            _sectionService = sectionService ?? throw new ArgumentNullException(nameof(sectionService));
            _alcance = alcance ?? throw new ArgumentNullException(nameof(alcance));
            PointA = pointA ?? throw new ArgumentNullException(nameof(pointA));
            PointB = pointB ?? throw new ArgumentNullException(nameof(pointB));

            // The create command is enabled exactly when CanCreateSection is true, so every path
            // that changes validity must end in UpdateCanCreate.
            CreateSectionCommand = new RelayCommand(ExecuteCreate, _ => CanCreateSection);
            CancelCommand = new RelayCommand(ExecuteCancel);

            // Runs while _cargando is still true; clearing it only afterwards keeps
            // OnDatosCambiados from reacting to the initial values.
            InitializeData();
            _cargando = false;
        }

        /// <summary>Al editar a mano el fondo o el alto se dejan las medidas automáticas; siempre revalida.</summary>
        private void OnDatosCambiados(object sender, PropertyChangedEventArgs e)
        {
            // During construction changes are ignored entirely, validation included.
            if (_cargando) return;
            bool medida = e.PropertyName == nameof(Models.SectionData.Depth) || e.PropertyName == nameof(Models.SectionData.Height);
            // Only a Depth or Height change made outside AplicarMedidasAutomaticas turns automatic
            // measures off; changes to other fields just revalidate.
            if (medida && MedidasAutomaticas && !_ajustandoAuto) MedidasAutomaticas = false;
            ValidateData();
        }

        /// <summary>Medidas del alcance, con un mínimo para que nunca quede a cero.</summary>
        private void AplicarMedidasAutomaticas()
        {
            // Example: FondoM 0.01 is below 0.2, so Depth becomes 0.2; AltoM 2.876 passes the 0.1
            // check and becomes Height 2.88 after rounding to two decimals.
            double ancho = _alcance.FondoM;
            if (ancho < 0.2) ancho = 0.2;
            double alto = _alcance.AltoM;
            if (alto < 0.1) alto = 3.0;
            // The flag is cleared in finally, so a throwing setter cannot leave later manual edits
            // ignored.
            _ajustandoAuto = true;
            try { SectionData.Depth = Math.Round(ancho, 2); SectionData.Height = Math.Round(alto, 2); }
            finally { _ajustandoAuto = false; }
        }

        /// <summary>Nombre por orientación: categoría dominante y rumbo de la dirección de vista
        /// (Este, Norte, Oeste o Sur).</summary>
        private void GenerarNombre()
        {
            try
            {
                // The bearing follows the view direction: the reverse of the scope's Z axis when
                // there is one, otherwise the vector from A to B.
                XYZ n = _alcance.EjeZ != null ? -_alcance.EjeZ : PointB - PointA;
                // Atan2 gives -180 to 180 degrees, so the loops below need at most one turn to
                // bring it into 0 to 360; a zero vector gives 0 and so East.
                double ang = Math.Atan2(n.Y, n.X) * 180.0 / Math.PI;
                while (ang < 0) ang += 360.0;
                while (ang >= 360.0) ang -= 360.0;

                string rumbo;
                // Sectors are closed on their upper side: 45° is East, 135° North, 225° West and
                // 315° South. Example: n = (0, -1) gives -90°, normalized to 270°, so South.
                if (ang <= 45.0 || ang > 315.0) rumbo = Localization.Lang.Get("SAZ_Este");
                else if (ang <= 135.0) rumbo = Localization.Lang.Get("SAZ_Norte");
                else if (ang <= 225.0) rumbo = Localization.Lang.Get("SAZ_Oeste");
                else rumbo = Localization.Lang.Get("SAZ_Sur");

                // The name is the dominant category, or the generic section label when there is
                // none, followed by the bearing, for instance "Walls North".
                SectionData.Name = $"{(string.IsNullOrEmpty(_alcance.CategoriaDominante) ? Localization.Lang.Get("SSC_Seccion") : _alcance.CategoriaDominante)} {rumbo}";
            }
            catch
            {
                // Any failure while computing the bearing leaves the generic section label as the
                // name.
                SectionData.Name = Localization.Lang.Get("SSC_Seccion");
            }
        }

        /// <summary>
        /// Valida los datos de la sección
        /// </summary>
        private void ValidateData()
        {
            // The service returns a resource key describing the problem, or an empty string when
            // the data is valid. The key is localized for display, and MotivoNoCrear is set to
            // null when the data is valid.
            string motivo = _sectionService.ValidateSectionData(SectionData);
            MotivoNoCrear = string.IsNullOrEmpty(motivo) ? null : Localization.Lang.Get(motivo);
            UpdateCanCreate();
        }

        /// <summary>
        /// Actualiza el estado de creación
        /// </summary>
        private void UpdateCanCreate()
        {
            // Calls the service again instead of reusing MotivoNoCrear, so the result is right
            // even when only IsLoading changed.
            CanCreateSection = !IsLoading && string.IsNullOrEmpty(_sectionService.ValidateSectionData(SectionData));
        }

        /// <summary>
        /// Ejecuta la cancelación
        /// </summary>
        private void ExecuteCancel(object parameter)
        {
            // Cancel reports Success false and does not touch CreatedViewId.
            CloseWindowRequested?.Invoke(this, new CloseWindowEventArgs { Success = false });
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}

/*
 * Backs the sheet-creation dialog. At construction it asks the sheet service which views can go on
 * the new sheet, lists the placeable title blocks sorted by display text, and preselects the
 * service's preferred one. It then builds a one-off info text from those results. The view list
 * and ViewsInfo are fixed after construction; only the selected title block and IsBusy change
 * afterwards.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows.Input;
using Autodesk.Revit.DB;
using RalnoVan.VelteTec.Interfaces;
using RalnoVan.VelteTec.Logging;
using RalnoVan.VelteTec.Models;

namespace RalnoVan.VelteTec.ViewModels
{
    /// <summary>Cajetín colocable, tal como se muestra en el desplegable.
    /// ToString() va por si alguna vez se pinta como texto simple; no quitar.</summary>
    public class TitleBlockItem
    {
        /// <summary>
        /// Text shown in the drop-down and returned by ToString.
        /// </summary>
        public string Display { get; set; }
        /// <summary>
        /// Id of the title block type this item stands for.
        /// </summary>
        public ElementId Id { get; set; }
        public override string ToString() => Display;
    }

    /// <summary>
    /// ViewModel para la ventana de creación de láminas.
    /// </summary>
    public partial class SheetViewModel : INotifyPropertyChanged
    {
        private readonly ISheetService _sheetService;
        private readonly Document _document;
        /// <summary>
        /// Views the service chose as placeable, captured once in the constructor.
        /// </summary>
        private readonly IList<ElementId> _placeableViews;
        private readonly ILogger _logger = Logger.Instance;

        // Id de la lámina creada; InvalidElementId si no se creó ninguna.
        public ElementId CreatedSheetId { get; private set; } = ElementId.InvalidElementId;
        private TitleBlockItem _selectedTitleBlock;
        private bool _isBusy;

        /// <summary>
        /// Cajetines colocables del proyecto.
        /// </summary>
        public ObservableCollection<TitleBlockItem> AvailableTitleBlocks { get; }

        /// <summary>Texto informativo sobre las vistas que se colocarán (o qué falta para poder colocarlas).</summary>
        public string ViewsInfo { get; }

        /// <summary>
        /// Cajetín seleccionado para la lámina nueva.
        /// </summary>
        public TitleBlockItem SelectedTitleBlock
        {
            get => _selectedTitleBlock;
            // Reference comparison: a different item with the same Id still counts as a change.
            set { if (!ReferenceEquals(_selectedTitleBlock, value)) { _selectedTitleBlock = value; OnPropertyChanged(nameof(SelectedTitleBlock)); } }
        }

        /// <summary>
        /// Indica si está procesando la creación.
        /// </summary>
        public bool IsBusy
        {
            get => _isBusy;
            set { if (_isBusy != value) { _isBusy = value; OnPropertyChanged(nameof(IsBusy)); } }
        }

        /// <summary>
        /// Comando para crear la lámina.
        /// </summary>
        public ICommand CreateCommand { get; }

        /// <summary>
        /// Comando para cancelar.
        /// </summary>
        public ICommand CancelCommand { get; }

        /// <summary>
        /// Se dispara cuando la ventana debe cerrarse.
        /// </summary>
        public event EventHandler<CloseWindowEventArgs> CloseWindowRequested;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="document">Documento Revit</param>
        /// <param name="selectedViewIds">Vistas seleccionadas al abrir la ventana.</param>
        /// <param name="activeViewId">Vista activa.</param>
        /// <param name="sheetService">Servicio de láminas</param>
        public SheetViewModel(Document document, ICollection<ElementId> selectedViewIds, ElementId activeViewId, ISheetService sheetService)
        {
            _document = document ?? throw new ArgumentNullException(nameof(document));
            _sheetService = sheetService ?? throw new ArgumentNullException(nameof(sheetService));

            // A null selection is passed as an empty list, so the service always receives a
            // collection; the active view is passed alongside it.
            VistasParaLamina elegidas = _sheetService.Elegir(_document, selectedViewIds ?? new List<ElementId>(), activeViewId);
            _placeableViews = elegidas.Colocables;

            // Sorted case-insensitively by display text, so lower- and upper-case names interleave
            // instead of grouping by case.
            AvailableTitleBlocks = new ObservableCollection<TitleBlockItem>(
                _sheetService.GetTitleBlockTypes(_document)
                    .Select(e => new TitleBlockItem { Display = DisplayName(e), Id = e.Id })
                    .OrderBy(i => i.Display, StringComparer.OrdinalIgnoreCase));

            // Se prefiere el cajetín que indica el servicio; si no está, el primero.
            ElementId preferido = _sheetService.CajetinPreferido(_document);
            // Falls back to the first item when the preferred id is not in the list, and to null
            // when the project offers no title blocks.
            SelectedTitleBlock = AvailableTitleBlocks.FirstOrDefault(i => i.Id == preferido)
                                 ?? AvailableTitleBlocks.FirstOrDefault();

            // Computed once here; changing the selection later does not update this text.
            ViewsInfo = Describir(elegidas, AvailableTitleBlocks.Count);

            // Enabled whenever no creation is in progress; cancel closes with Success false.
            CreateCommand = new RelayCommand(ExecuteCreate, _ => !IsBusy);
            CancelCommand = new RelayCommand(_ => CloseWindowRequested?.Invoke(this, new CloseWindowEventArgs { Success = false }));
        }

        private static string Describir(VistasParaLamina elegidas, int cajetines)
        {
            List<string> lineas = new List<string>();
            // Example: three placeable views not taken from the active view, two already on a
            // sheet and no title blocks give the views line with 3, the already-on-sheet line with
            // 2 and the no-title-block line, joined by single spaces.
            int n = elegidas.Colocables.Count;

            // Only one of these first lines is used, in this order of precedence: no views, the
            // active view, or a count of views.
            if (n == 0) lineas.Add(Localization.Lang.Get("SSH_InfoVacia"));
            else if (elegidas.DeVistaActiva) lineas.Add(Localization.Lang.Get("SSH_InfoActiva"));
            else lineas.Add(string.Format(Localization.Lang.Get("SSH_InfoVistas"), n));

            if (elegidas.YaEnLamina > 0) lineas.Add(string.Format(Localization.Lang.Get("SSH_InfoYaEnLamina"), elegidas.YaEnLamina));
            if (cajetines == 0) lineas.Add(Localization.Lang.Get("SSH_InfoSinCajetin"));

            return string.Join(" ", lineas);
        }

        /// <summary>"Familia : Tipo" para los FamilySymbol; el nombre simple en el resto.</summary>
        private static string DisplayName(Element e)
        {
            try
            {
                // Family symbols read as "Family : Type"; any other element shows just its name.
                if (e is FamilySymbol fs)
                    return $"{fs.FamilyName} : {fs.Name}";
                return e.Name;
            }
            catch
            {
                // If building the combined text throws, the plain element name is used instead.
                return e.Name;
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}

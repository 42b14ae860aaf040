/*
 * Backs the tagging dialog for one view. The tagging service analyses the view into per-category
 * options that record whether a tag family exists and how many elements lack a tag. Recargar
 * refills that list and picks a selection, and InfoEtiqueta turns the selected option into a
 * summary line. Tagging is enabled only when nothing is running and the selected category has a
 * tag and at least one untagged element.
 */
using System;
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
    /// <summary>
    /// ViewModel para la ventana de etiquetado.
    /// </summary>
    public partial class TaggingViewModel : INotifyPropertyChanged
    {
        private readonly ITaggingService _taggingService;
        private readonly Document _document;
        /// <summary>
        /// View whose categories are analysed; fixed for the life of the dialog.
        /// </summary>
        private readonly View _view;
        private readonly ILogger _logger = Logger.Instance;
        private TagCategoryOption _selectedCategory;
        private bool _isBusy;

        /// <summary>
        /// Categorías presentes en la vista actual.
        /// </summary>
        public ObservableCollection<TagCategoryOption> AvailableCategories { get; } = new ObservableCollection<TagCategoryOption>();

        /// <summary>
        /// Categoría seleccionada para etiquetar.
        /// </summary>
        public TagCategoryOption SelectedCategory
        {
            get => _selectedCategory;
            set
            {
                // Reference check; Recargar first resets the field to null so that a rebuilt list
                // always notifies.
                if (ReferenceEquals(_selectedCategory, value)) return;
                _selectedCategory = value;
                OnPropertyChanged(nameof(SelectedCategory));
                // El resumen depende de la categoría elegida.
                OnPropertyChanged(nameof(InfoEtiqueta));
            }
        }

        /// <summary>
        /// Resumen de la categoría elegida: cuántos elementos hay sin marcar y con qué familia.
        /// </summary>
        public string InfoEtiqueta
        {
            get
            {
                TagCategoryOption o = _selectedCategory;
                if (o == null) return Localization.Lang.Get("STG_NadaQueEtiquetar");
                // Checks run in order: nothing selected, no tag family, nothing left to tag, then
                // the count of missing tags.
                if (!o.HayEtiqueta) return string.Format(Localization.Lang.Get("STG_SinEtiqueta"), o.Nombre);
                if (o.SinEtiquetar == 0) return string.Format(Localization.Lang.Get("STG_TodoEtiquetado"), o.Nombre);
                // Rooms, and options without a tag name, get the message without a family; the
                // others also name the tag. Example: 5 untagged with tag name "Door Tag" uses the
                // second format with 5 and that name.
                return o.IsRoom || string.IsNullOrEmpty(o.TagNombre)
                    ? string.Format(Localization.Lang.Get("STG_Faltan"), o.SinEtiquetar)
                    : string.Format(Localization.Lang.Get("STG_FaltanCon"), o.SinEtiquetar, o.TagNombre);
            }
        }

        /// <summary>
        /// Indica si está procesando el etiquetado.
        /// </summary>
        public bool IsBusy
        {
            get => _isBusy;
            set { if (_isBusy != value) { _isBusy = value; OnPropertyChanged(nameof(IsBusy)); } }
        }

        /// <summary>
        /// Comando para lanzar el etiquetado.
        /// </summary>
        public ICommand TagCommand { get; }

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
        public TaggingViewModel(Document document, View view, ITaggingService taggingService)
        {
            _document = document ?? throw new ArgumentNullException(nameof(document));
            _view = view ?? throw new ArgumentNullException(nameof(view));
            _taggingService = taggingService ?? throw new ArgumentNullException(nameof(taggingService));

            // Loads the categories before the commands exist; there is no earlier selection to
            // keep.
            Recargar(null);

            TagCommand = new RelayCommand(ExecuteTag, _ => !IsBusy && SelectedCategory != null && SelectedCategory.HayEtiqueta && SelectedCategory.SinEtiquetar > 0);
            // Closing here reports Success true.
            CancelCommand = new RelayCommand(_ => CloseWindowRequested?.Invoke(this, new CloseWindowEventArgs { Success = true }));
        }

        /// <summary>Vuelve a pedir al servicio las categorías de la vista y reelige la seleccionada.</summary>
        private void Recargar(TagCategoryOption previa)
        {
            // Asks the service for a fresh analysis each time, so the counts reflect the view as
            // it is now.
            var categorias = _taggingService.Analizar(_document, _view);

            AvailableCategories.Clear();
            foreach (var c in categorias) AvailableCategories.Add(c);

            // Lo elegido antes gana solo si tiene etiqueta y le queda algo por etiquetar; si no, la primera que sí.
            TagCategoryOption elegida = null;
            // Matches the earlier choice by ElementCategory rather than by reference, since the
            // list has just been rebuilt.
            if (previa != null)
                elegida = AvailableCategories.FirstOrDefault(o => o.ElementCategory == previa.ElementCategory);
            // Example: the earlier category now has 0 untagged, so the first category with a tag
            // and untagged elements wins. If none qualifies, the earlier match is kept even though
            // it cannot be tagged.
            if (elegida == null || !elegida.HayEtiqueta || elegida.SinEtiquetar == 0)
                elegida = AvailableCategories.FirstOrDefault(o => o.HayEtiqueta && o.SinEtiquetar > 0) ?? elegida;

            _selectedCategory = null; // sin el null intermedio no dispara nada y se queda lo viejo
            // Falls back to the first category, or to null when the view has none.
            SelectedCategory = elegida ?? AvailableCategories.FirstOrDefault();
            // Needed when the result is null: setting null over the reset null field returns early
            // in the setter and would raise nothing.
            OnPropertyChanged(nameof(InfoEtiqueta));
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}

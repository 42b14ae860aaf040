/*
 * Shows the families of one source as thumbnail cards and lets the user place a family with a
 * click or toggle it as a favourite. The first Loaded event fills the search box with the initial
 * term and runs the first load. Later keystrokes reach CargarAsync through a 300 ms restartable
 * timer. Each load takes a new number from _loadVersion, reads the list on a worker thread, and
 * drops its result if a newer load has started. It then starts PopulateThumbnailsAsync, which
 * fills ThumbnailPath on the same item objects at most four at a time. A newer load stops that
 * work.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using MelmeBex.Localization;
using MelmeBex.Models.Blocks;
using MelmeBex.Services.Blocks;

namespace MelmeBex.UI.Views.Blocks.Pages
{
    /// <summary>
    /// Página de una fuente de bloques: muestra las familias como tarjetas con su miniatura
    /// (cuadrícula escalable). Un clic aplica el bloque en la vista activa.
    /// Las miniaturas se rellenan en segundo plano y sin bloquear, para que el Revit no se
    /// quede mudo con carpetas grandes.
    /// </summary>
    public partial class FamilyGridPage : Page, IBlocksZoomable
    {
        /// <summary>
        /// The defaults equal the values ApplyLayoutScale gives at scale 1: a card of 132 by 150
        /// inside a cell of 142 by 166. The WrapPanel binds to the cell size and each card Border
        /// binds to the card size.
        /// </summary>
        public static readonly DependencyProperty CellWidthProperty =
            DependencyProperty.Register(nameof(CellWidth), typeof(double), typeof(FamilyGridPage), new PropertyMetadata(142d));
        public static readonly DependencyProperty CellHeightProperty =
            DependencyProperty.Register(nameof(CellHeight), typeof(double), typeof(FamilyGridPage), new PropertyMetadata(166d));
        public static readonly DependencyProperty CardWidthProperty =
            DependencyProperty.Register(nameof(CardWidth), typeof(double), typeof(FamilyGridPage), new PropertyMetadata(132d));
        public static readonly DependencyProperty CardHeightProperty =
            DependencyProperty.Register(nameof(CardHeight), typeof(double), typeof(FamilyGridPage), new PropertyMetadata(150d));

        /// <summary>Ancho de celda de la cuadrícula (bindable).</summary>
        public double CellWidth { get => (double)GetValue(CellWidthProperty); set => SetValue(CellWidthProperty, value); }
        /// <summary>Alto de celda de la cuadrícula (bindable).</summary>
        public double CellHeight { get => (double)GetValue(CellHeightProperty); set => SetValue(CellHeightProperty, value); }
        /// <summary>Ancho visible de la tarjeta (bindable).</summary>
        public double CardWidth { get => (double)GetValue(CardWidthProperty); set => SetValue(CardWidthProperty, value); }
        /// <summary>Alto visible de la tarjeta (bindable).</summary>
        public double CardHeight { get => (double)GetValue(CardHeightProperty); set => SetValue(CardHeightProperty, value); }

        private readonly BlocksWindow _owner;
        private readonly string _source;            // clave de fuente (o fav:// / hist://)
        private readonly string _terminoInicial;

        /// <summary>
        /// Each load replaces this collection with a new one. Only the favourites view removes
        /// single items from it.
        /// </summary>
        private ObservableCollection<BlocksFamilyItem> _items = new ObservableCollection<BlocksFamilyItem>();
        /// <summary>Clave de la fuente que muestra esta página.</summary>
        public string Source { get { return _source; } }
        /// <summary>
        /// Generation counter. Every pending list load, thumbnail loop and thumbnail worker
        /// compares its own number with this field and stops once they differ.
        /// </summary>
        private int _loadVersion;
        /// <summary>
        /// Loaded can fire again when the page is shown again, so this flag keeps the first load
        /// from running twice.
        /// </summary>
        private bool _cargado;
        private DispatcherTimer? _searchTimer;

        public FamilyGridPage(BlocksWindow owner, string title, string source, string? searchTerm = null)
        {
            _owner = owner;
            _source = source ?? "";
            _terminoInicial = searchTerm ?? "";
            InitializeComponent();
            TitleText.Text = title;
            EmptyText.Text = Lang.Get(
                _source == "fav://" ? "Blocks_SinGuardados" :
                _source == "hist://" ? "Blocks_SinHistorial" : "Blocks_SinFamilias");
            ApplyLayoutScale(BlocksContext.LayoutScale);
            Loaded += Page_Loaded;
        }

        public void ApplyLayoutScale(double scale)
        {
            // A zero or negative scale falls back to 1, so the cards never get a zero or negative
            // size.
            if (scale <= 0)
                scale = 1;

            // Las celdas y la tarjeta usan el mismo factor para no dejar huecos ni recortes
            // con ningún valor.
            double cardWidth = Math.Round(
                132d * scale);
            double cardHeight = Math.Round(
                150d * scale);

            CardWidth = cardWidth;
            CardHeight = cardHeight;
            CellWidth = cardWidth + 10;
            CellHeight = cardHeight + 16;
        }

        /// <summary>Recarga la lista con el texto de búsqueda actual.</summary>
        public Task RefrescarAsync()
        {
            return CargarAsync(SearchBox.Text);
        }

        // ------------------------------------------------------------------
        #region Carga
        // ------------------------------------------------------------------

        private async Task CargarAsync(string? term)
        {
            // Every comparison after an await reads _loadVersion again. A newer call bumps it and
            // so makes this call's results stale.
            int version = Interlocked.Increment(ref _loadVersion);
            CountText.Text = "…";

            List<BlocksFamilyItem> lista;
            try
            {
                // The library read runs off the UI thread. The await resumes on the calling
                // dispatcher thread, which is why the controls can be updated below.
                lista = await Task.Run(() => BlocksLibraryService.GetFamilies(_source, term, true));
            }
            catch (Exception ex)
            {
                BlocksLog.Error("No se pudieron leer las familias de " + _source, ex);
                // A failed read is treated as an empty source, so the empty-message text is shown
                // instead of an error.
                lista = new List<BlocksFamilyItem>();
            }

            if (version != _loadVersion) return;            // llegó una consulta más reciente
            _items = new ObservableCollection<BlocksFamilyItem>(lista);
            FamiliesList.ItemsSource = _items;
            ActualizarConteo();

            // The thumbnail pass is not awaited. It gets the same item objects now in _items, so
            // setting ThumbnailPath updates the visible cards.
            if (lista.Count > 0)
                _ = Task.Run(() => PopulateThumbnailsAsync(lista, version));
        }

        private void ActualizarConteo()
        {
            // Blocks_NFamilias is used as a format string with the item count as argument {0}.
            CountText.Text = string.Format(Lang.Get("Blocks_NFamilias"), _items.Count);
            EmptyText.Visibility = _items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private void Back_Click(object sender, RoutedEventArgs e)
        {
            if (NavigationService?.CanGoBack == true)
                NavigationService.GoBack();
        }

        private void MostrarEstado(string? estado)
        {
            // A null status brings back the family count. Any other text replaces it in the header
            // while a placement reports progress.
            if (estado == null) ActualizarConteo();
            else CountText.Text = estado;
        }

        private void Guardar_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;                               // que no lance además el clic de la tarjeta
            // In the item template the favourite button's DataContext is the family item itself.
            if ((sender as FrameworkElement)?.DataContext is not BlocksFamilyItem fam) return;
            // The store toggles the favourite key and returns the new state, and the star follows
            // it through the DataTrigger.
            fam.IsFavorite = BlocksSettingsStore.AlternarFavorito(fam.ClaveFavorito);
            // Only the favourites view drops the card. Other views just switch the star.
            if (!fam.IsFavorite && _source == "fav://")
            {
                _items.Remove(fam);                          // quitar de favoritos = desaparece de aquí
                ActualizarConteo();
            }
        }

        /// <summary>Genera las miniaturas en segundo plano, cuatro a la vez como máximo y sin bloquear;
        /// se detiene si llega una consulta más reciente.</summary>
        private async Task PopulateThumbnailsAsync(List<BlocksFamilyItem> list, int version)
        {
            // The semaphore caps the thumbnail workers running at once at four.
            using var gate = new SemaphoreSlim(4);
            var tareas = new List<Task>();

            foreach (var fam in list)
            {
                // Once a newer load starts, no further workers are queued.
                if (version != _loadVersion) break;
                // Waiting here before Task.Run means the fifth worker only starts after one of the
                // first four has released its slot.
                await gate.WaitAsync();

                var fam2 = fam;
                tareas.Add(Task.Run(async () =>
                {
                    try
                    {
                        // Checked again inside the worker, because the version may have changed
                        // while it waited for a slot.
                        if (version != _loadVersion) return;
                        var path = BlocksLibraryService.EnsureThumbnail(fam2);
                        // A missing path leaves ThumbnailPath unchanged, so the card keeps its
                        // current image.
                        if (string.IsNullOrEmpty(path)) return;
                        // The item is bound to the UI, so its property is set on the dispatcher
                        // thread.
                        await Dispatcher.InvokeAsync(() => fam2.ThumbnailPath = path);
                    }
                    catch (Exception ex)
                    {
                        Diagnostics2.ErrorLogger.LogException("Pages", "FamilyGridPage.PopulateThumbnailsAsync", ex);
                    }
                    finally
                    {
                        // The release is in finally, so a failing thumbnail never keeps a slot
                        // taken and blocks the loop.
                        gate.Release();
                    }
                }));
            }

            // Waiting for every started worker means all Release calls happen before the using
            // block disposes the semaphore, even after an early break.
            try { await Task.WhenAll(tareas); }
            catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("Pages", "FamilyGridPage.PopulateThumbnailsAsync", ex); }
        }

        #endregion

        // ------------------------------------------------------------------
        #region Clic, atajos y activación
        // ------------------------------------------------------------------

        private async void Family_Click(object sender, MouseButtonEventArgs e)
        {
            // The card's Tag is bound to its item. MostrarEstado is passed in so the owner can
            // report placement status in the header.
            if (sender is FrameworkElement fe && fe.Tag is BlocksFamilyItem fam)
                await _owner.ColocarFamiliaAsync(fam, MostrarEstado);
        }

        #endregion

        // ------------------------------------------------------------------
        #region Ciclo de vida

        private async void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // El botón "Volver" sigue la pila real del NavigationService.
            BackButton.Visibility = NavigationService?.CanGoBack == true
                ? Visibility.Visible : Visibility.Collapsed;

            if (!_cargado)
            {
                _cargado = true;
                // The initial term is set before the handler is attached, so filling the box does
                // not also start the search timer.
                SearchBox.Text = _terminoInicial;
                SearchBox.TextChanged += Search_TextChanged;

                // Escanear y armar la lista lleva su tiempo: la página avisa que está trabajando
                // hasta que termina la primera carga.
                using (ContractDocuments.BusyIndicator.Begin2(Lang.Get("Busy_Working"), ""))
                    await CargarAsync(_terminoInicial);
            }
        }

        private void Search_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_searchTimer == null)
            {
                // The timer is created once and reused for every keystroke afterwards.
                _searchTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
                _searchTimer.Tick += async (_, _) =>
                {
                    // Stopping at the first tick turns the timer into a one-shot that fires 300 ms
                    // after the last keystroke.
                    _searchTimer.Stop();
                    await CargarAsync(SearchBox.Text);
                };
            }
            // Stop then Start restarts the full 300 ms wait, so typing quickly triggers only one
            // load.
            _searchTimer.Stop();
            _searchTimer.Start();
        }

        #endregion
    }
}

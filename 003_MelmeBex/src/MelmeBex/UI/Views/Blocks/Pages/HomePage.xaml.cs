/*
 * Builds the library start page: on first load it reads the cloud and local categories off the UI
 * thread, merges them and shows them as cards and shortcut pills. Local categories always come
 * first, and each group is sorted by name. Typing in the search box filters the cards from the
 * stored list, while Enter opens a results page for all families. After the categories are shown,
 * two background tasks run: one fills in missing thumbnails through the bindings, and one checks
 * whether the cloud catalogue is reachable to show or hide the warning banner. A zoom scale sets
 * the column count and card height through two dependency properties that the XAML binds to.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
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
    public partial class HomePage : Page, IBlocksZoomable
    {
        /// <summary>
        /// Bound by the UniformGrid's Columns; the default of 4 matches scale 1.
        /// </summary>
        public static readonly DependencyProperty GridColumnsProperty =
            DependencyProperty.Register(nameof(GridColumns), typeof(int), typeof(HomePage),
                new PropertyMetadata(4));
        /// <summary>
        /// Bound by each card's Height; the default of 122 matches scale 1.
        /// </summary>
        public static readonly DependencyProperty CardHeightProperty =
            DependencyProperty.Register(nameof(CardHeight), typeof(double), typeof(HomePage),
                new PropertyMetadata(122.0));

        public int GridColumns
        {
            get => (int)GetValue(GridColumnsProperty);
            set => SetValue(GridColumnsProperty, value);
        }
        public double CardHeight
        {
            get => (double)GetValue(CardHeightProperty);
            set => SetValue(CardHeightProperty, value);
        }

        public void ApplyLayoutScale(double scale)
        {
            // A non-positive scale is treated as 1, so the division below never divides by zero or
            // goes negative.
            if (scale <= 0) scale = 1;
            // Larger scale gives fewer, taller cards. For example, scale 1.5 gives 4/1.5 ≈ 2.67,
            // which rounds to 3 columns and a height of 183. Scale 0.4 gives 10 columns, clamped
            // to 8, and a height of 48.8, which rounds to 49.
            GridColumns = Math.Max(2, Math.Min(8, (int)Math.Round(4.0 / scale)));
            CardHeight = Math.Round(122.0 * scale);
        }

        private readonly BlocksWindow _owner;
        /// <summary>
        /// Set on the first Loaded so categories are read only once, even though Loaded can fire
        /// again when the page re-enters the visual tree.
        /// </summary>
        private bool _cargado;

        /// <summary>
        /// The full merged list; Filtrar always filters from this, never from what is currently
        /// displayed.
        /// </summary>
        private List<BlocksCategoryItem> _categorias = new List<BlocksCategoryItem>();

        public HomePage(BlocksWindow owner)
        {
            _owner = owner;
            InitializeComponent();
            var usuario = string.IsNullOrWhiteSpace(_owner.Settings.UserName) ? Lang.Get("Blocks_UsuarioPorDefecto") : _owner.Settings.UserName.Trim();
            GreetingText.Text = string.Format(Lang.Get("Blocks_Saludo"), usuario);
            Loaded += async (_, _) =>
            {
                // Runs before the guard, so a scale changed while the page was away is applied
                // every time it loads.
                ApplyLayoutScale(BlocksContext.LayoutScale);
                if (_cargado) return;
                _cargado = true;
                await LoadCategoriesAsync();
            };
        }

        private async Task LoadCategoriesAsync()
        {
            try
            {
                var raiz = _owner.Settings.LibraryRoot;
                List<BlocksCategoryItem> nube;
                List<BlocksCategoryItem> locales;
                bool hayIndice;
                // Mientras se lee la biblioteca se muestra el indicador de trabajo.
                using (ContractDocuments.BusyIndicator.Begin2(Lang.Get("Busy_Working"), ""))
                {
                    // The three reads run one after another, all while the busy indicator is open.
                    hayIndice = await Task.Run(() => BlocksLibraryService.HayIndiceLocal(raiz));
                    // A failing cloud read becomes an empty list, so local categories still show.
                    nube = await Task.Run(() => { try { return BlocksLibraryService.GetCategoriesNube(); } catch { return new List<BlocksCategoryItem>(); } });
                    // Con indice local las categorias locales se leen ya; sin indice se leen despues.
                    locales = hayIndice
                        ? await Task.Run(() => { try { return BlocksLibraryService.GetCategoriesLocales(raiz); } catch { return new List<BlocksCategoryItem>(); } })
                        : new List<BlocksCategoryItem>();
                }
                // Deferred reading applies only when there is no local index but a library root is
                // set.
                var leerDespues = !hayIndice && !string.IsNullOrWhiteSpace(raiz);
                // With no index, a root set and an empty cloud list, nothing is shown yet. This
                // avoids flashing the empty-state panel before the slow folder read finishes. With
                // a blank root, the list is shown at once, even if it is empty.
                if (locales.Count > 0 || nube.Count > 0 || !leerDespues) Mostrar(Unir(locales, nube));
                // Sin indice: se pinta lo de la nube y la carpeta real se lee por detras,
                // mostrando el aviso de estado y sustituyendo al terminar.
                if (leerDespues)
                {
                    StatusText.Visibility = Visibility.Visible;
                    // The late result replaces the cloud-only display, because Mostrar rebuilds
                    // the cards and pills from scratch.
                    var tarde = await Task.Run(() => { try { return BlocksLibraryService.GetCategoriesLocales(raiz); } catch { return new List<BlocksCategoryItem>(); } });
                    StatusText.Visibility = Visibility.Collapsed;
                    Mostrar(Unir(tarde, nube));
                }
                // Not awaited; the method logs its own exceptions.
                _ = CheckCloudStatusAsync();
            }
            catch (Exception ex) { BlocksLog.Error("No se pudieron cargar las categorías", ex); }
        }

        /// <summary>
        /// Duplicates between the two lists are kept.
        /// </summary>
        private static List<BlocksCategoryItem> Unir(List<BlocksCategoryItem> locales, List<BlocksCategoryItem> nube)
            => locales.OrderBy(c => c.Name).Concat(nube.OrderBy(c => c.Name)).ToList();

        private void Mostrar(List<BlocksCategoryItem> categories)
        {
            _categorias = categories;
            var vacio = categories.Count == 0;
            EmptyStatePanel.Visibility = vacio ? Visibility.Visible : Visibility.Collapsed;
            CategoriesList.Visibility = vacio ? Visibility.Collapsed : Visibility.Visible;
            BuildCategoryPills(categories);
            // Reapplies the current search text, so a filter typed during loading survives the
            // refresh.
            Filtrar(SearchBox.Text);
            if (!vacio) _ = PopulateCategoryThumbnailsAsync(categories);
        }

        private void Filtrar(string texto)
        {
            // Empty or blank text shows the stored list itself. Otherwise it keeps names
            // containing the text, ignoring case; for example, "pue" matches "Puertas".
            var t = (texto ?? "").Trim();
            CategoriesList.ItemsSource = t.Length == 0
                ? (IEnumerable)_categorias
                : _categorias.Where(c => c.Name.IndexOf(t, StringComparison.CurrentCultureIgnoreCase) >= 0).ToList();
        }

        private void BuildCategoryPills(List<BlocksCategoryItem> categories)
        {
            CategoryPillsPanel.Children.Clear();
            if (categories.Count == 0) return;

            var btnTodas = MakePill(Lang.Get("Blocks_Todas"), seleccionada: true);
            // Clearing the box fires TextChanged, which restores the full list.
            btnTodas.Click += (_, _) => SearchBox.Clear();
            CategoryPillsPanel.Children.Add(btnTodas);

            // Only the first ten categories of the merged order get pills, so local ones take
            // priority.
            foreach (var cat in categories.Take(10))
            {
                var captured = cat;
                var btn = MakePill(cat.Name, seleccionada: false);
                // Category pills navigate straight to the category instead of filtering.
                btn.Click += (_, _) => _owner.NavigateToFamilyGrid(captured.Name, captured.FolderPath, null);
                CategoryPillsPanel.Children.Add(btn);
            }
        }

        /// <summary>
        /// A Tag of "sel" marks the selected pill for the style. FindResource throws if the style
        /// is not found in scope.
        /// </summary>
        private Button MakePill(string text, bool seleccionada) => new Button
        {
            Content = text,
            Tag = seleccionada ? "sel" : null,
            Style = (Style)FindResource("BloquesPastilla"),
        };

        private void Category_Click(object sender, MouseButtonEventArgs e)
        {
            // The card's Tag is bound to its item, so the clicked category is read from it.
            if (sender is FrameworkElement { Tag: BlocksCategoryItem cat })
                _owner.NavigateToFamilyGrid(cat.Name, cat.FolderPath, null);
        }

        private void ViewAllCategories_Click(object sender, MouseButtonEventArgs e)
        {
            _owner.NavigateToFamilyGrid(Lang.Get("Blocks_TodasLasFamilias"), "all://", null);
        }

        private void ConfigLibrary_Click(object sender, RoutedEventArgs e) => _owner.NavigateToSettings();

        private void SearchBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Return) return;
            var q = SearchBox.Text?.Trim();
            // Enter on a blank box does nothing; text that is not blank becomes the query for the
            // results page.
            if (string.IsNullOrEmpty(q)) return;
            _owner.NavigateToFamilyGrid(string.Format(Lang.Get("Blocks_Resultados"), q), "all://", q);
        }

        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e) => Filtrar(SearchBox.Text);

        /// <summary>
        /// Comprueba si el catálogo remoto es alcanzable para mostrar el aviso
        /// cuando no lo es. Se planifica tras pintar las categorías para no
        /// retrasar el primer render.
        /// </summary>
        private async Task CheckCloudStatusAsync()
        {
            try
            {
                // With the cloud disabled, the banner keeps its collapsed default.
                if (!_owner.Settings.EnableCloudCatalog) return;
                var online = await BlocksCloudService.IsCatalogReachableAsync(_owner.Settings.CatalogUrl);
                // The visibility change goes through the Dispatcher so it runs on the UI thread.
                await Dispatcher.InvokeAsync(() =>
                    CloudStatusPanel.Visibility = online ? Visibility.Collapsed : Visibility.Visible);
            }
            catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("Pages", "HomePage.CheckCloudStatusAsync", ex); }
        }

        /// <summary>
        /// Carga en segundo plano una imagen por categoría (la de su primera familia)
        /// y la enchufa por el binding sin bloquear la UI.
        /// </summary>
        private async Task PopulateCategoryThumbnailsAsync(List<BlocksCategoryItem> cats)
        {
            // Como mucho 3 miniaturas a la vez.
            using (var gate = new System.Threading.SemaphoreSlim(3))
            {
                var tasks = new List<Task>();
                foreach (var cat in cats)
                {
                    // Categories that already have a thumbnail are skipped.
                    if (!string.IsNullOrEmpty(cat.ThumbnailPath)) continue;
                    // Waiting here, before each task starts, holds the loop itself, so at most
                    // three lookups run at once.
                    await gate.WaitAsync();
                    var captured = cat;
                    tasks.Add(Task.Run(async () =>
                    {
                        try
                        {
                            // The first family found in the folder supplies the category image.
                            var f = BlocksLibraryService.GetFamilies(captured.FolderPath, null, true).FirstOrDefault();
                            if (f == null) return;
                            var path = BlocksLibraryService.EnsureThumbnail(f);
                            if (string.IsNullOrEmpty(path)) return;
                            // Set on the UI thread; the binding then updates the card's Image.
                            await Dispatcher.InvokeAsync(() => captured.ThumbnailPath = path);
                        }
                        catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("Pages", "HomePage.PopulateCategoryThumbnailsAsync", ex); }
                        finally { gate.Release(); }
                    }));
                }
                try
                {
                    // The semaphore is disposed only after every task has released it.
                    await Task.WhenAll(tasks);
                }
                catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("Pages", "HomePage.PopulateCategoryThumbnailsAsync", ex); }
            }
        }
    }
}

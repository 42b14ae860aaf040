/*
 * A Revit window that tags the user's selected elements in the active view. The constructor keeps
 * the selected elements that have a category and fills two combo boxes: the categories in the
 * selection and the loaded tag types that suit the chosen category. Changing the category reloads
 * the tag types. On execute, elements already tagged in this view are dropped. Each remaining
 * element then gets an IndependentTag at the centre of its bounding box, all inside one
 * transaction. Afterwards a summary of created, own-family and failed tags is shown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Annotations;
using Budgeting;
using ContractDocuments;
using Diagnostics2;
using MelmeBex.Commands.Etiquetar;
using MelmeBex.Localization;

namespace MelmeBex.UI.Views
{
    /// <summary>Ventana “Etiquetar elementos”.
    /// Detecta las categorías presentes en la selección, ofrece un tipo de etiqueta
    /// concreto o la autodetección, y crea etiquetas independientes.</summary>
    public partial class EtiquetarWindow : Window
    {
        /// <summary>
        /// Fixed at construction; every later step reads the view the window was opened on, even if
        /// the user switches views.
        /// </summary>
        private readonly Document _doc;
        private readonly View _view;
        /// <summary>
        /// Filled once from the selection and never changed; scope queries either return this list
        /// itself or a filtered copy.
        /// </summary>
        private readonly List<Element> _elementos;
        /// <summary>
        /// Rebuilt by each load method and bound as ItemsSource.
        /// </summary>
        private List<TagCategoryItem> _categorias = new();
        private List<TagTypeItem> _tiposDeEtiqueta = new();

        public EtiquetarWindow(UIApplication uiApp, string discipline, IList<ElementId> selectedIds)
        {
            InitializeComponent();
            ControlStatePersistence.AttachPersistence(this, Array.Empty<string>());

            // The active document and view are captured here, so the tags land in whichever view
            // was active when the window opened.
            _doc  = uiApp.ActiveUIDocument?.Document;
            _view = _doc.ActiveView;
            // A null id list becomes empty, and missing or category-less elements are dropped, so
            // later code reads Category.Id without a null check.
            _elementos = (selectedIds ?? new List<ElementId>())
                .Select(id => _doc.GetElement(id))
                .Where(e => e?.Category != null)
                .ToList();

            TxtTitle.Text = TitleFor(discipline);

            // Categories load first because the tag-type list reads the selected category through
            // ElementosEnAlcance.
            CargarCategorias();
            CargarTiposDeEtiqueta();
        }

        /// <summary>Título de la ventana según la disciplina del comando que la abrió.</summary>
        private static string TitleFor(string? disc) => disc switch
        {
            "Estructuras"  => Lang.Get("Btn_EtiquetamibeTixs"),
            "Arquitectura" => Lang.Get("Btn_EtiquetarArquitectura"),
            "Electricas"   => Lang.Get("Btn_EtiquetarElectricas"),
            "Sanitarias"   => Lang.Get("Btn_EtiquetarSanitarias"),
            _              => Lang.Get("Etiq_Title"),
        };

        // ---- Categorías ----

        /// <summary>Una entrada por categoría presente en la selección, con su recuento.
        /// Nombre para la UI: el canónico de <see cref="TagDisciplines"/>,
        /// o el nombre del documento en una categoría sin nombre canónico.</summary>
        private void CargarCategorias()
        {
            // Groups by category id and sorts by count, largest first; ties keep selection order.
            // Example: 5 walls and 3 doors give "All (8)", then walls (5), then doors (3).
            var grupos = _elementos.GroupBy(e => ModelExtensions.ElementIdToLong(e.Category.Id))
                                   .OrderByDescending(g => g.Count())
                                   .ToList();

            // "Todas las categorías" va de primero por defecto (un clic y a etiquetar) 🎯.
            _categorias = new List<TagCategoryItem>
            {
                new TagCategoryItem { Name = $"{Lang.Get("Etiq_AllCategories")} ({_elementos.Count})", Todas = true },
            };
            foreach (var g in grupos)   // después, en orden descendente por número de elementos
            {
                // The grouping key goes back to a BuiltInCategory so it can look up a localized
                // name and be stored on the item.
                var bic = (BuiltInCategory)(int)g.Key;
                string? langKey = TagDisciplines.LangKeyFor(bic);
                // A localized name is preferred, then the document's category name, then the enum
                // name.
                var name = langKey != null ? Lang.Get(langKey) : (g.First().Category?.Name ?? bic.ToString());
                _categorias.Add(new TagCategoryItem
                {
                    Name = $"{name}  ({g.Count()})",
                    Category = bic,
                });
            }

            CmbCategory.ItemsSource = _categorias;
            // Setting index 0 raises SelectionChanged while the tag-type list is still unbound;
            // the handler ignores that first event.
            CmbCategory.SelectedIndex = 0;
        }

        /// <summary>Tipos de etiqueta que conviene mostrar: la autodetección y las familias de
        /// etiqueta cargadas cuya categoría admite alguna de las categorías en alcance.</summary>
        private void CargarTiposDeEtiqueta()
        {
            using (BusyIndicator.Begin2(Lang.Get("Busy_Working"), ""))
            {
            var cargadas = EtiquetasCargadas();
            var admitidas = CategoriasDeEtiquetaEnAlcance();
            // Keeps only loaded tag symbols whose tag category is admitted for the current scope,
            // sorted by family name and then type name.
            var tiposCarpetables = cargadas
                .Where(fs => admitidas.Contains(TagFamilyLocator.GetTagCategoryId(fs)))
                .OrderBy(fs => fs.FamilyName).ThenBy(fs => fs.Name)
                .ToList();

            // The auto-detect entry always comes first with a null Symbol, and execution reads
            // null as per-category detection.
            _tiposDeEtiqueta = new List<TagTypeItem>
            {
                new TagTypeItem { Name = Lang.Get("Etiq_AutoDetect"), Symbol = null },
            };
            _tiposDeEtiqueta.AddRange(tiposCarpetables.Select(t => new TagTypeItem
            {
                Name = $"{t.FamilyName}: {t.Name}",
                Symbol = t,
            }));

            CmbTagType.ItemsSource = _tiposDeEtiqueta;
            // Each reload resets the choice to auto-detect, so a category change discards an
            // earlier explicit tag type.
            CmbTagType.SelectedIndex = 0;   // por defecto: la autodetección estándar
            }
        }

        /// <summary>Todas las etiquetas cargadas en el documento.</summary>
        private List<FamilySymbol> EtiquetasCargadas()
        {
            return TagFamilyLocator.GetTagFamilies(_doc);
        }

        /// <summary>Categorías de etiqueta admitidas para las categorías presentes en
        /// la selección / el alcance (p.ej. “Structural Rebar Tags”).</summary>
        private HashSet<long> CategoriasDeEtiquetaEnAlcance()
        {
            // One fixed category id is always admitted, whatever the selection holds.
            var admitidas = new HashSet<long> { -2005022L };
            foreach (var e in ElementosEnAlcance())
            {
                long tagCat = TagDisciplines.TagCategoryFor(ModelExtensions.ElementIdToLong(e.Category.Id));
                // A result of 0 is treated as "no tag category" and not added.
                if (tagCat != 0) admitidas.Add(tagCat);
            }
            return admitidas;
        }

        /// <summary>Nombre para mostrar de la categoría de un elemento (idioma de la sesión).</summary>
        private static string NombreDe(Element el)
        {
            // Same naming rule as CargarCategorias but without the count; it labels categories
            // that lack a tag family.
            var bic = (BuiltInCategory)(int)ModelExtensions.ElementIdToLong(el.Category.Id);
            var langKey = TagDisciplines.LangKeyFor(bic);
            return langKey != null ? Lang.Get(langKey) : (el.Category?.Name ?? bic.ToString());
        }

        /// <summary>Elementos abarcados por la categoría seleccionada (o todos si “Todas”).</summary>
        private List<Element> ElementosEnAlcance()
        {
            var item = CmbCategory?.SelectedItem as TagCategoryItem;
            // With no selected item (the combo is not yet filled) or the "all" entry, the whole
            // selection is in scope and the field list itself is returned.
            if (item == null || item.Todas) return _elementos;
            long cat = (long)item.Category;
            return _elementos.Where(e => ModelExtensions.ElementIdToLong(e.Category.Id) == cat).ToList();
        }

        private void CmbCategory_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Skips the event raised during construction, before the tag types have been bound, so
            // they are not loaded twice.
            if (!IsLoaded && CmbTagType?.ItemsSource == null) return;
            CargarTiposDeEtiqueta();
        }

        // ---- Ejecución ----

        private void BtnExecute_Click(object sender, RoutedEventArgs e)
        {
            // The busy indicator stays active for the whole click, message dialogs included.
            using var busy = BusyIndicator.Begin2(Lang.Get("Busy_Working"), "");
            try
            {
                // elementos a etiquetar: los de la categoría seleccionada (del alcance), omitiendo los
                // que ya tienen etiqueta en ESTA vista
                var elementos = ElementosEnAlcance();
                if (elementos.Count == 0)
                {
                    Dialogs.Show("Evvilin", Lang.Get("Etiq_NoElements"));
                    return;
                }
                // Collects the ids of every element referenced by an IndependentTag in this view
                // only; tags in other views do not exclude an element.
                var yaEtiquetados = new FilteredElementCollector(_doc, _view.Id)
                    .OfClass(typeof(IndependentTag)).Cast<IndependentTag>()
                    .SelectMany(t => ModelExtensions.EnumerateTaggedLocalElementIds(t)).ToHashSet();
                // Reassigning instead of removing leaves _elementos intact when the "all" scope
                // returned it directly.
                elementos = elementos.Where(el => !yaEtiquetados.Contains(el.Id)).ToList();
                if (elementos.Count == 0)
                {
                    Dialogs.Show("Evvilin", Lang.Get("Etiq_AllTagged"));
                    return;
                }

                // tipo de etiqueta elegido (null = autodetectar por categoría)
                FamilySymbol? elegidoUsuario = (CmbTagType.SelectedItem as TagTypeItem)?.Symbol;

                // The run stops here, before any transaction starts, so nothing changes in a
                // perspective view.
                if (_view is View3D v3d && v3d.IsPerspective)
                {
                    Dialogs.Show("Evvilin", Lang.Get("Etiq_NoPerspective"));
                    return;
                }

                // la familia a usar por categoría de elemento: la elegida, o la detectada para la categoría
                var tipoPorCategoria = new Dictionary<long, TagFamilyInfo>();
                // Filled only in auto-detect mode; if every category is missing a family the run
                // stops, otherwise the names go into the summary.
                var carpetasFaltantes = new HashSet<string>();
                if (elegidoUsuario == null)
                {
                    foreach (var g in elementos.GroupBy(el => ModelExtensions.ElementIdToLong(el.Category.Id)))
                    {
                        // Detection runs once per category, not once per element.
                        var det = TagFamilyLocator.FindTagFamilyInfo(_doc, g.Key);
                        tipoPorCategoria[g.Key] = det;
                        if (det.Simbolo == null)
                            carpetasFaltantes.Add(NombreDe(g.First()));
                    }
                    // si no hay etiqueta válida para ningún elemento, no se crea nada
                    if (tipoPorCategoria.Values.All(r => r.Simbolo == null))
                    {
                        Dialogs.Show("Evvilin",
                            string.Format(Lang.Get("Etiq_NoTagFamily"), string.Join(", ", carpetasFaltantes)));
                        return;
                    }
                }

                int creadas = 0, fallos = 0, propias = 0;
                string primerError = "";
                bool vistaBloqueada = false;
                var tagsPropias = new List<ElementId>();
                // All tags, the 3D lock and the colour overrides go into one transaction, so they
                // form a single undo step.
                using (var tx = new Transaction(_doc, "Etiquetar Elementos · Evvilin"))
                {
                    tx.Start();

                    // bloqueamos la orientación de la 3D ANTES de crear las etiquetas 🎯
                    if (_view is View3D vista3D && !vista3D.IsLocked)
                    {
                        // If locking fails the warning is logged and tagging still goes ahead;
                        // vistaBloqueada stays false, so the summary does not claim a lock.
                        try { vista3D.SaveOrientationAndLock(); vistaBloqueada = true; }
                        catch (Exception ex) { ErrorLogger.Warn("Etiquetar", "EtiquetarWindow.Bloquear3D", ex.Message, ex); }
                    }

                    foreach (var el in elementos)
                    {
                        try
                        {
                            FamilySymbol? tipo = elegidoUsuario;
                            bool esPropio = false;
                            if (tipo == null)    // autodetección, resuelta por categoría
                            {
                                // This lookup always finds a key: in auto mode the dictionary was
                                // filled for every category of these same elements.
                                var det = tipoPorCategoria[ModelExtensions.ElementIdToLong(el.Category.Id)];
                                tipo = det.Simbolo;
                                esPropio = det.EsPropia;
                            }
                            // Categories without a detected family are skipped silently; they are
                            // neither created nor counted as failures.
                            if (tipo == null) continue;

                            // Activa el tipo si hiciera falta (los símbolos sin colocar suelen estar inactivos).
                            if (!tipo.IsActive)
                            {
                                tipo.Activate();
                                // Regenerates so the newly activated symbol can be used by the
                                // Create call below.
                                _doc.Regenerate();
                            }

                            // Colocación 🧭: la etiqueta en el CENTRO de la bbox del elemento.
                            var bb = el.get_BoundingBox(_view);
                            // Elements with no bounding box in this view are skipped without
                            // counting as a failure.
                            if (bb == null) continue;
                            // Midpoint of the box corners, e.g. Min (0,0,0) and Max (4,2,6) give
                            // (2,1,3).
                            var centro = (bb.Min + bb.Max) / 2.0;
                            // The addLeader argument is esPropio, so only tags from the add-in's
                            // own families get a leader.
                            var tag = IndependentTag.Create(_doc, tipo.Id, _view.Id,
                                new Reference(el), esPropio,
                                OrientacionDe(el), centro);
                            if (tag != null && esPropio) { tagsPropias.Add(tag.Id); propias++; }
                            creadas++;
                        }
                        catch (Exception ex)
                        {
                            fallos++;
                            // Each failure is counted and the loop goes on, but only the first
                            // message is kept for the summary.
                            if (primerError.Length == 0) primerError = ex.Message;
                        }
                    }

                    // Etiquetas de las FAMILIAS PROPIAS → color de directriz.
                    if (tagsPropias.Count > 0)
                    {
                        var soloPropias = new OverrideGraphicSettings();
                        // One shared override sets the projection line colour, applied only to the
                        // own-family tags gathered above.
                        soloPropias.SetProjectionLineColor(TagFamilyLocator.ColorDirectriz);
                        foreach (var tid in tagsPropias)
                        {
                            // A failed override is logged and does not stop the other tags or the
                            // commit.
                            try { _view.SetElementOverrides(tid, soloPropias); }
                            catch (Exception ex) { ErrorLogger.LogException("Etiquetar", "EtiquetarWindow.Color", ex); }
                        }
                    }

                    tx.Commit();
                }
                // Builds the summary line by line, e.g. 10 created and 2 failed gives the created
                // line, then the failure line, then the first error after a blank line.
                string msg = $"✓ {creadas} {Lang.Get("Etiq_TagsCreated")}";
                if (vistaBloqueada) msg += Environment.NewLine + Lang.Get("Etiq_ViewLocked");
                if (propias > 0)
                    msg += Environment.NewLine + string.Format(Lang.Get("Etiq_OwnTagUsed"), propias);
                if (carpetasFaltantes != null && carpetasFaltantes.Count > 0)
                    msg += Environment.NewLine + string.Format(Lang.Get("Etiq_NoTagFamily"), string.Join(", ", carpetasFaltantes));
                if (fallos > 0)
                    msg += Environment.NewLine + string.Format("{0} {1}", fallos, Lang.Get("Etiq_Failed"))
                         + (primerError.Length > 0 ? Environment.NewLine + Environment.NewLine + primerError : "");

                Dialogs.Show("Evvilin", msg);

                DialogResult = true;
                // The window closes only after a completed run; early returns above keep it open
                // for another try.
                Close();
            }
            catch (Exception ex)
            {
                // Any exception outside the per-element loop ends up here; the transaction is
                // disposed without a commit and the window stays open.
                Dialogs.Show("Error", ex.Message);
            }
        }

        /// <summary>
        /// Orientación de la etiqueta según el elemento: vertical si su eje (curva de referencia)
        /// va en dirección Y, horizontal si va en X ⚡.
        /// </summary>
        private static TagOrientation OrientacionDe(Element el)
        {
            try
            {
                // Only straight-line locations are tested. Arcs, point-based or location-less
                // elements fall through to Horizontal.
                if (el.Location is LocationCurve lc && lc.Curve is Line refLine)
                {
                    var d = refLine.Direction;    // normalizado
                    // Compares the Y and X components, e.g. direction (0.6, 0.8, 0) gives
                    // Vertical; an exact 45° tie gives Horizontal.
                    return Math.Abs(d.Y) > Math.Abs(d.X) ? TagOrientation.Vertical : TagOrientation.Horizontal;
                }
            }
            catch (Exception ex) { ErrorLogger.LogException("Views", "EtiquetarWindow.OrientacionDe", ex); }
            return TagOrientation.Horizontal;
        }

        // ---- UI ----

        private void TitleBar_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // An exception from DragMove is logged instead of propagating out of the mouse
            // handler.
            try { DragMove(); }
            catch (Exception ex) { ErrorLogger.LogException("Views", "EtiquetarWindow.TitleBar_MouseLeftButtonDown", ex); }
        }

        /// <summary>
        /// Shared by the title-bar ✕ and the Cancel button; both report a false dialog result.
        /// </summary>
        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }

    // ---- Modelos ----

    public sealed class TagCategoryItem
    {
        public string Name { get; set; } = "";
        public BuiltInCategory Category { get; set; }
        /// <summary>
        /// True only for the "all categories" entry, whose Category keeps its default value and is
        /// never read.
        /// </summary>
        public bool Todas { get; set; }
    }

    public sealed class TagTypeItem
    {
        public string Name { get; set; } = "";
        /// <summary>
        /// Null marks the auto-detect entry.
        /// </summary>
        public FamilySymbol? Symbol { get; set; }
    }
}
